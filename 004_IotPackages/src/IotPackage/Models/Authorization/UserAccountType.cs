/*
 * Enumerates three account levels; Anonymous is the default value, zero.
 */
using Microsoft.Extensions.Configuration;
using System.Runtime.CompilerServices;

namespace IotPackage.Models.Authorization
{
    public enum UserAccountType
    {
        Anonymous,
        User,
        Admin,
    }


}
