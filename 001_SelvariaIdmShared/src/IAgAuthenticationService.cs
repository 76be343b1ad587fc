using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Encodings.Web;

using Selvaria.Idm.Shared.Models;

namespace Selvaria.Idm.Shared;

/// <summary>
/// Server-side authentication operations used by UserController; tokens and refresh tokens are
/// Guids.
/// </summary>
public interface IAgAuthenticationService
{
    /// <summary>
    /// Validates token, updates LastLogin timestamp
    /// </summary>
    Task<bool> IsValidToken(Guid token);

    /// <summary>
    /// Authenticates a user with username and password, generates a new user token
    /// </summary>
    /// <returns><see cref="TokensModel"/>with user token and refresh token</returns>
    Task<TokensModel> LoginUser(bool isAuthorized, string username, string password,
                                string serviceName, IEnumerable<string> roles);

    /// <summary>
    /// Allows the user to change their password
    /// </summary>
    Task<bool> ChangeUserPassword(Guid userToken, string oldPassword, string newPassword);

    /// <summary>
    /// Revokes the user token and refresh token, user must log out
    /// </summary>
    Task Logout(Guid userToken);

    /// <summary>
    /// Revoke all tokens for user
    /// </summary>
    Task RevokeUser(int userId);

    /// <summary>
    /// Revoke all tokens for user
    /// </summary>
    Task RevokeUser(string userName);

    /// <summary>
    /// Requests a new token using refresh token
    /// </summary>
    /// <returns><see cref="TokensModel"/>with new user token and refresh token</returns>
    Task<TokensModel> RefreshToken(Guid token, Guid refreshToken);

    /// <summary>
    /// Changes user information that is allowed to change
    /// </summary>
    Task<bool> ChangeUserInfo(ApiRequestChangeUserInfo updateData);

    /// <summary>
    /// Gets user token model
    /// </summary>
    Task<TokensModel?> GetTokenModel(Guid userToken);

}
