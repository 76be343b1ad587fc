/*
 * Exposes a validity flag and an asynchronous getter returning a Guid token.
 */
using System;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading.Tasks;

namespace Selvaria.Idm.Shared;

public interface IAppClientAuthTokenCache
{
    bool IsTokenValid { get; }
    Task<Guid> GetToken();
}
