// Stand-in for the sign-in service (IDM) behind 001's controllers: users come from appsettings.json,
// tokens are Guids kept in memory, new accounts wait in memory for their confirmation key, which is
// written to the server's log in place of an e-mail.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Selvaria.Idm.Shared;
using Selvaria.Idm.Shared.Exceptions;
using Selvaria.Idm.Shared.Models;

namespace IotPackagesServer;

public class SignInUser
{
    public int Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public List<string> Roles { get; set; } = [];
}

public class SignInOptions
{
    public int TokenMinutes { get; set; } = 60;
    public List<SignInUser> Users { get; set; } = [];
}

public class IdmOptions : IIdmOptions
{
    public string ClientName { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
}

/// <summary>
/// Users and their tokens in memory.
/// </summary>
public class SignInService(SignInOptions options) : IAgAuthenticationService
{
    private readonly object sync = new();
    private readonly Dictionary<Guid, (SignInUser User, Guid Refresh, DateTime Expires)> tokens = [];

    public SignInUser? FindUser(string userName)
    {
        lock (sync)
            return options.Users.FirstOrDefault(u => u.UserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase));
    }

    public void AddUser(SignInUser user)
    {
        lock (sync)
        {
            user.Id = options.Users.Select(u => u.Id).DefaultIfEmpty().Max() + 1;
            options.Users.Add(user);
        }
    }

    public Task<bool> IsValidToken(Guid token)
    {
        lock (sync)
            return Task.FromResult(tokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow);
    }

    public Task<TokensModel> LoginUser(bool isAuthorized, string username, string password, string serviceName, IEnumerable<string> roles)
    {
        var user = FindUser(username);
        if (user == null || user.Password != password)
            throw new AgException(IdmError.InvalidUserNameOrPassword, "Invalid user name or password");
        return Task.FromResult(Issue(user));
    }

    public Task<bool> ChangeUserPassword(Guid userToken, string oldPassword, string newPassword)
    {
        var user = UserOf(userToken) ?? throw new AgException(IdmError.Unauthorized, "Invalid or revoked token");
        lock (sync)
        {
            if (user.Password != oldPassword) return Task.FromResult(false);
            user.Password = newPassword;
        }
        return Task.FromResult(true);
    }

    public Task Logout(Guid userToken)
    {
        lock (sync)
            tokens.Remove(userToken);
        return Task.CompletedTask;
    }

    public Task RevokeUser(int userId) => Revoke(u => u.Id == userId);

    public Task RevokeUser(string userName) => Revoke(u => u.UserName.Equals(userName, StringComparison.InvariantCultureIgnoreCase));

    public Task<TokensModel> RefreshToken(Guid token, Guid refreshToken)
    {
        lock (sync)
        {
            if (!tokens.TryGetValue(token, out var t) || t.Refresh != refreshToken)
                throw new AgException(IdmError.Unauthorized, "Invalid token or refresh token");
            tokens.Remove(token);
            return Task.FromResult(Issue(t.User));
        }
    }

    public Task<bool> ChangeUserInfo(ApiRequestChangeUserInfo updateData)
    {
        var user = UserOf(updateData.Token);
        if (user == null) return Task.FromResult(false);
        lock (sync)
        {
            user.FullName = updateData.FullName ?? user.FullName;
            user.Email = updateData.Email ?? user.Email;
        }
        return Task.FromResult(true);
    }

    public Task<TokensModel?> GetTokenModel(Guid userToken)
    {
        lock (sync)
            return Task.FromResult(tokens.TryGetValue(userToken, out var t) ? Model(userToken, t.User, t.Refresh, t.Expires) : null);
    }

    private SignInUser? UserOf(Guid token)
    {
        lock (sync)
            return tokens.TryGetValue(token, out var t) && t.Expires > DateTime.UtcNow ? t.User : null;
    }

    private TokensModel Issue(SignInUser user)
    {
        var token = Guid.NewGuid();
        var refresh = Guid.NewGuid();
        var expires = DateTime.UtcNow.AddMinutes(options.TokenMinutes);
        lock (sync)
            tokens[token] = (user, refresh, expires);
        return Model(token, user, refresh, expires);
    }

    private static TokensModel Model(Guid token, SignInUser user, Guid refresh, DateTime expires) => new()
    {
        Token = token,
        RefreshToken = refresh,
        ExpireToken = expires,
        User = new UserModel { Id = user.Id, UserName = user.UserName, FullName = user.FullName, Roles = [.. user.Roles] }
    };

    private Task Revoke(Func<SignInUser, bool> which)
    {
        lock (sync)
            foreach (var token in tokens.Where(t => which(t.Value.User)).Select(t => t.Key).ToList())
                tokens.Remove(token);
        return Task.CompletedTask;
    }
}

/// <summary>
/// New accounts wait here until confirmed with their key.
/// </summary>
public class AccountRequests(SignInService signIn, ILogger<AccountRequests> log) : IIdmClient
{
    private readonly Dictionary<string, (SignInUser User, string Key)> pending = new(StringComparer.InvariantCultureIgnoreCase);

    public Task<TokensModel?> GetTokenModel(Guid token) => signIn.GetTokenModel(token);

    public async Task<TokensModel?> LoginAsync(string username, string password)
    {
        try { return await signIn.LoginUser(false, username, password, string.Empty, []); }
        catch (AgException) { return null; }
    }

    public async Task<bool> Logout(Guid token)
    {
        await signIn.Logout(token);
        return true;
    }

    public async Task<TokensModel?> RefreshToken(Guid token, Guid refreshToken)
    {
        try { return await signIn.RefreshToken(token, refreshToken); }
        catch (AgException) { return null; }
    }

    public Task<UserModel?> CreateAccount(ApiNewAccountRequest request)
    {
        lock (pending)
        {
            if (string.IsNullOrEmpty(request.Username) || string.IsNullOrEmpty(request.Password)
                || signIn.FindUser(request.Username) != null || pending.ContainsKey(request.Username))
                return Task.FromResult<UserModel?>(null);
            var user = new SignInUser { UserName = request.Username, Password = request.Password, FullName = request.FullName, Email = request.Email, Roles = [.. request.Roles] };
            pending[request.Username] = (user, Guid.NewGuid().ToString("N"));
            SendKey(request.Username, request.WebAddress);
            return Task.FromResult<UserModel?>(new UserModel { UserName = user.UserName, FullName = user.FullName, Roles = user.Roles });
        }
    }

    public Task<bool> ConfirmAccount(ApiConfirmAccountRequest request)
    {
        lock (pending)
        {
            if (!pending.TryGetValue(request.Username, out var p) || p.Key != request.Key)
                return Task.FromResult(false);
            pending.Remove(request.Username);
            signIn.AddUser(p.User);
            return Task.FromResult(true);
        }
    }

    public Task<bool> RequestConfirmAccount(ApiNewAccountRequest request)
    {
        lock (pending)
        {
            if (!pending.ContainsKey(request.Username)) return Task.FromResult(false);
            SendKey(request.Username, request.WebAddress);
            return Task.FromResult(true);
        }
    }

    private void SendKey(string username, string? webAddress)
        => log.LogInformation("Confirm account {User}: {Address}/api/user/confirm?user={User}&key={Key}",
            username, webAddress, Uri.EscapeDataString(username), pending[username].Key);
}

/// <summary>
/// Turns "Authorization: Bearer {token}" into the claims that UserController reads.
/// </summary>
public class BearerTokenHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, SignInService signIn)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Bearer";

    protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            return AuthenticateResult.NoResult();
        if (!Guid.TryParse(header[7..].Trim(), out var token) || !await signIn.IsValidToken(token))
            return AuthenticateResult.Fail("Invalid or expired token");

        var user = (await signIn.GetTokenModel(token))!.User;
        var claims = new List<Claim> { new(ClaimTypes.Name, user.UserName), new(ClaimTypes.GivenName, user.FullName), new("id", user.Id.ToString()) };
        claims.AddRange(user.Roles.Select(r => new Claim(ClaimTypes.Role, r)));
        return AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(new ClaimsIdentity(claims, Scheme.Name)), Scheme.Name));
    }
}
