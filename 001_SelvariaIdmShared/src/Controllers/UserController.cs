/*
 * Serves the user-facing HTTP API under api/user: login, logout, token lookup and refresh,
 * password and profile changes, reading the caller's identity, and account creation and
 * confirmation. Six of the ten actions call the injected IAgAuthenticationService and turn its
 * result into an HTTP response. The three account actions call IIdmClient instead, and two of them
 * copy the configured AccountCreateOptions onto the outgoing request. GetUserInfo makes no call at
 * all and reads the identity from the authenticated principal's claims. Inside the try blocks,
 * failures become 400 responses carrying an ApiResult, so clients get one error shape whether the
 * cause was an AgException or any other exception.
 */
using System.Net.Http.Json;
using System.Security.Claims;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

using Swashbuckle.AspNetCore.Annotations;

using Selvaria.Idm.Shared.Models;
using Selvaria.Idm.Shared.Exceptions;

namespace Selvaria.Idm.Shared.Controllers;

/// <summary>
/// Controller that handles all User request
/// </summary>
[ApiController]
[Route("api/user")]
public class UserController : ControllerBase
{
    private readonly IAgAuthenticationService authenticationService;
    private readonly IIdmClient client;
    /// <summary>
    /// Supplies the application name, roles and web address that CreateAccount and
    /// RequestConfirmAccount copy into their requests; its IsValid flag decides whether
    /// CreateAccount runs at all.
    /// </summary>
    private readonly AccountCreateOptions createOptions;
    private readonly ILogger log;

    public UserController(IAgAuthenticationService authenticationService, ILoggerProvider loggerProvider,
                          IIdmClient client, AccountCreateOptions createOptions)
    {
        this.authenticationService = authenticationService;
        this.client = client;
        this.createOptions = createOptions;
        // The logger category is a fixed string rather than the class type, so log filters have to
        // match that exact name.
        log = loggerProvider.CreateLogger("Selvaria.Idm.UserController");
    }

    /// <summary>
    /// A user submit request to log in with username and password
    /// </summary>
    [AllowAnonymous]
    [HttpPost("login")]
    [ProducesResponseType(typeof(TokensModel), 200)]
    [ProducesResponseType(typeof(ApiResult), 400)]
    [SwaggerOperation(Summary = "Allows a user to log in",
                      Description = "This endpoint allows a user to log in with their username and password.")]
    public async Task<IActionResult> UserLogin([FromBody] ApiRequestLogin user)
    {
        try
        {
            // Empty or null credentials are rejected before any service call; the thrown
            // AgException is caught below and becomes a 400 carrying the matching IdmError code.
            if (string.IsNullOrEmpty(user.UserName))
                throw new AgException(IdmError.NoUsernameProvided, "Username is not provided");

            if (string.IsNullOrEmpty(user.Password))
                throw new AgException(IdmError.NoPasswordProvided, "Password is not provided");

            // The isAuthorized, serviceName and roles arguments of LoginUser come from the
            // controller's helper calls on the current request, not from the request body.
            var tokens = await authenticationService.LoginUser(this.IsAuthorized(), user.UserName, user.Password,
                                                               this.GetUserName(false), this.GetRoles());
            return Ok(tokens);
        }
        catch (AgException exc)
        {
            // In this action only AgException failures are logged, with code, name and description
            // as structured fields.
            log.LogError(exc, "AgException [{Code}] {Name} : {Description} ", exc.Code, exc.Name, exc.Description);
            return BadRequest(new ApiResult(exc));
        }
        catch (Exception err)
        {
            // Any other exception is still answered with 400, wrapped in an ApiResult built from
            // the exception.
            return BadRequest(new ApiResult(err));
        }
    }

    /// <summary>
    /// A user log out by revoking the tokens
    /// </summary>
    [Authorize]
    [HttpPost("logout")]
    [ProducesResponseType(typeof(ApiResult), 200)]
    [ProducesResponseType(typeof(ApiResult), 400)]
    [SwaggerOperation(Summary = "Allows a user to log out", Description = "This endpoint allows a user to log out, removing token and refresh tokens")]
    public async Task<IActionResult> UserLogout([FromBody] ApiTokenReference tokenReference)
    {
        try
        {
            await authenticationService.Logout(tokenReference.Token);
            // The success message echoes the revoked token value back to the caller.
            return Ok(new ApiResult($"Token revoked: {tokenReference.Token}"));
        }
        catch (AgException exc)
        {
            return BadRequest(new ApiResult(exc));
        }
        catch (Exception err)
        {
            return BadRequest(new ApiResult(err));
        }
    }

    /// <summary>
    /// Return UserModel object for current authenticated user
    /// </summary>
    [Authorize]
    [HttpGet("info")]
    [ProducesResponseType(typeof(UserModel), 200)]
    [ProducesResponseType(typeof(ApiResult), 400)]
    [SwaggerOperation(Summary = "Get basic user information associated with the token",
                      Description = "This endpoint return user information associated with the token used to authenticate request.")]
    public IActionResult GetUserInfo()
    {
        try
        {
            var user = User.Identity;
            // The model reflects only the claims attached to this request, with no service lookup.
            // A missing GivenName claim gives an empty FullName. A missing id claim falls back to
            // "0" and so to Id 0, while a non-numeric one makes int.Parse throw a FormatException,
            // which the general catch turns into a 400. Disabled is always false here.
            var userModel = new UserModel
            {
                UserName = user!.Name!,
                FullName = User.Claims.FirstOrDefault(r => r.Type == ClaimTypes.GivenName)?.Value ?? "",
                Id = int.Parse(User.Claims.FirstOrDefault(r => r.Type == "id")?.Value ?? "0"),
                Roles = User.Claims.Where(r => r.Type == ClaimTypes.Role).Select(r => r.Value).ToList(),
                Disabled = false
            };
            return Ok(userModel);
        }
        catch (AgException exc)
        {
            log.LogError(exc, "AgException [{Code}] {Name} : {Description} ", exc.Code, exc.Name, exc.Description);
            return BadRequest(new ApiResult(exc));
        }
        catch (Exception err)
        {
            log.LogError(err, "Exception getting user info");
            return BadRequest(new ApiResult(err));
        }
    }

    /// <summary>
    /// Return TokenModel object for current authenticated user
    /// </summary>
    [Authorize]
    [HttpPost("token")]
    [ProducesResponseType(typeof(UserModel), 200)]
    [ProducesResponseType(typeof(ApiResult), 400)]
    [SwaggerOperation(Summary = "Get Token Model for current authenticated user",
                      Description = "This endpoint return token model associated with the token used to authenticate request.")]
    public async Task<IActionResult> GetToken([FromBody] ApiTokenReference tokenReference)
    {
        try
        {
            var model = await authenticationService.GetTokenModel(tokenReference.Token);
            // A null model is answered with 403 and IdmError.Unauthorized, unlike the 400 that
            // exceptions produce.
            if (model != null)
            {
                return Ok(model);
            }
            else
            {
                return StatusCode(403, new ApiResult(IdmError.Unauthorized, "Invalid or Revoked user"));
            }
        }
        catch (AgException exc)
        {
            log.LogError(exc, "AgException [{Code}] {Name} : {Description} ", exc.Code, exc.Name, exc.Description);
            return BadRequest(new ApiResult(exc));
        }
        catch (Exception err)
        {
            log.LogError(err, "Exception getting token model");
            return BadRequest(new ApiResult(err));
        }
    }

    /// <summary>
    /// Token is expired, request a new token using the refresh token
    /// </summary>
    [AllowAnonymous]
    [HttpPost("token/refresh")]
    [ProducesResponseType(typeof(TokensModel), 200)]
    [ProducesResponseType(typeof(ApiResult), 400)]
    [SwaggerOperation(Summary = "Requesting a new token using expired current token and the associated refresh token",
                      Description = "This endpoint generates a new user token.")]
    public async Task<IActionResult> RefreshUserToken([FromBody] ApiRequestRefreshToken requestData)
    {
        try
        {
            // The action allows anonymous callers because it is reached with an expired token.
            // Both the old token and its refresh token go to the service, which returns the new
            // pair.
            var tokens = await authenticationService.RefreshToken(requestData.Token, requestData.RefreshToken);
            return Ok(tokens);
        }
        catch (AgException exc)
        {
            log.LogError(exc, "AgException [{Code}] {Name} : {Description} ", exc.Code, exc.Name, exc.Description);
            return BadRequest(new ApiResult(exc));
        }
        catch (Exception err)
        {
            log.LogError(err, "Exception refreshing user token");
            return BadRequest(new ApiResult(err));
        }
    }

    /// <summary>
    /// Allows a user to change their password
    /// </summary>
    [Authorize]
    [HttpPost("password")]
    [ProducesResponseType(typeof(ApiResult), 200)]
    [ProducesResponseType(typeof(ApiResult), 400)]
    [SwaggerOperation(Summary = "Allows a user change their password",
                      Description = "This endpoint allows a user to change their own password.")]
    public async Task<IActionResult> ChangePassword([FromBody] ApiRequestPasswordChange requestData)
    {
        try
        {
            // The token comes from the request body, not from the authenticated principal; a false
            // result becomes a 400 with InvalidUserNameOrPassword.
            var result = await authenticationService.ChangeUserPassword(requestData.Token, requestData.OldPassword, requestData.NewPassword);
            if (result)
            {
                return Ok(new ApiResult("Password changed"));
            }
            else
            {
                return BadRequest(new ApiResult(IdmError.InvalidUserNameOrPassword, "Invalid password"));
            }
        }
        catch (AgException exc)
        {
            return BadRequest(new ApiResult(exc));
        }
        catch (Exception err)
        {
            return BadRequest(new ApiResult(err));
        }
    }

    /// <summary>
    /// Allows a user to change their FullName or EMail
    /// </summary>
    [Authorize]
    [HttpPost("info")]
    [ProducesResponseType(typeof(UserModel), 200)]
    [ProducesResponseType(typeof(ApiResult), 400)]
    [SwaggerOperation(Summary = "Allows a user to update own information",
                      Description = "This endpoint allows a user to update Full name and e-mail address.")]
    public async Task<IActionResult> ChangeUserInfo([FromBody] ApiRequestChangeUserInfo requestData)
    {
        try
        {
            // The whole request object is handed to the service unchanged; a false result becomes
            // a 400.
            var result = await authenticationService.ChangeUserInfo(requestData);
            if (result)
            {
                return Ok(new ApiResult("User info changed"));
            }
            else
            {
                return BadRequest(new ApiResult(IdmError.InvalidUserNameOrPassword, "Failed update user information"));
            }
        }
        catch (AgException exc)
        {
            return BadRequest(new ApiResult(exc));
        }
        catch (Exception err)
        {
            return BadRequest(new ApiResult(err));
        }
    }

    /// <summary>
    /// Request new account
    /// </summary>
    [HttpPost("new")]
    public async Task<IActionResult> CreateAccount([FromBody] ApiNewAccountRequest request)
    {
        // When account creation is not configured, the action refuses before the client is called.
        if (!createOptions.IsValid)
            return BadRequest(new ApiResult(IdmError.Unsupported, "Application does not support creating user accounts"));

        // These three fields are always overwritten from configuration, so any application name,
        // roles or web address the caller sent is discarded.
        request.ApplicationName = createOptions.ApplicationName;
        request.Roles = createOptions.Roles;
        request.WebAddress = createOptions.WebAddress;

        // Exceptions from the client are not caught in this action and propagate out instead of
        // becoming an ApiResult. A null user becomes a 400 with InvalidData.
        var user = await client.CreateAccount(request);
        if (user != null)
        {
            return Ok(user);
        }

        return BadRequest(new ApiResult(IdmError.InvalidData, "Failed to create a new account"));
    }

    /// <summary>
    /// User is confirming new account, redirect user to login
    /// </summary>
    [HttpGet("confirm")]
    public async Task<IActionResult> ConfirmAccount([FromQuery(Name = "key")] string key, [FromQuery(Name = "user")] string? user)
    {
        // The user parameter is nullable, so a missing query parameter binds as null and is
        // rejected here along with an empty key.
        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(user))
            return BadRequest(new ApiResult(IdmError.InvalidData, "Confirmation key and user are required"));

        var request = new ApiConfirmAccountRequest { Key = key, Username = user };
        var res = await client.ConfirmAccount(request);

        if (res)
        {
            // The target is relative, so the client resolves it against the confirm URL:
            // /api/user/confirm?key=... leads to /api/user/login.
            return Redirect("./login");
        }

        return BadRequest(new ApiResult(IdmError.InvalidData, "Failed confirm user"));
    }

    /// <summary>
    /// Request to resend confirmation email
    /// </summary>
    [HttpGet("request/confirm/{username}")]
    public async Task<IActionResult> RequestConfirmAccount([FromRoute] string username)
    {
        if (string.IsNullOrEmpty(username))
            return BadRequest(new ApiResult(IdmError.InvalidData, "Username is required"));

        // ApiNewAccountRequest is reused for the resend. Email, full name and password are set to
        // empty strings, and only the username and the configured application name, web address
        // and roles carry values.
        var request = new ApiNewAccountRequest
        {
            Email = "",
            Username = username,
            ApplicationName = createOptions.ApplicationName,
            WebAddress = createOptions.WebAddress,
            FullName = "",
            Password = "",
            Roles = createOptions.Roles
        };
        // Only AgException is caught here; any other exception from the client propagates out of
        // the action.
        try
        {
            var res = await client.RequestConfirmAccount(request);
            if (res)
            {
                return Ok(new ApiResult("Confirmation email sent"));
            }

            return BadRequest(new ApiResult(IdmError.InvalidData, "Failed to send confirmation email"));
        }
        catch (AgException exc)
        {
            return BadRequest(new ApiResult(exc));
        }
    }
}
