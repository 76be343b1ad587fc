using System;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Selvaria.Idm.Shared.Models;

namespace Selvaria.Idm.Shared;

/// <summary>
/// Client for the remote IDM service; most methods return null or false on failure instead of
/// throwing.
/// </summary>
public interface IIdmClient
{
    /// <summary>
    /// Gets user token model, must be a user to be able to get token model
    /// </summary>
    Task<TokensModel?> GetTokenModel(Guid token);

    /// <summary>
    /// Authenticates user and gets tokens
    /// </summary>
    Task<TokensModel?> LoginAsync(string username, string password);

    /// <summary>
    /// Logs user out removing all session information
    /// </summary>
    Task<bool> Logout(Guid token);

    /// <summary>
    /// Gets a new token for the user using refresh_token
    /// </summary>
    Task<TokensModel?> RefreshToken(Guid token, Guid refreshToken);

    /// <summary>
    /// Creates a new user account in IDM
    /// </summary>
    /// <param name="request"><see cref="ApiNewAccountRequest"/></param>
    Task<UserModel?> CreateAccount(ApiNewAccountRequest request);

    /// <summary>
    /// Confirms a new user account
    /// </summary>
    Task<bool> ConfirmAccount(ApiConfirmAccountRequest request);

    /// <summary>
    /// Resend account confirmation request
    /// </summary>
    Task<bool> RequestConfirmAccount(ApiNewAccountRequest request);
}
