/*
 * Exposes a list of firmware definitions and a reload call; implementations must also be
 * disposable.
 */
using IotPackages.Models;
using System;
using System.Collections.Generic;

namespace IotPackages.Interfaces
{
    public interface IPackagesManager : IDisposable
    {
        List<FirmwareDefinition> Firmwares { get; }
        void Reload();
    }
}
