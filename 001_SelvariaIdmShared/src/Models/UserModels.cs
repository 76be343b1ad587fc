namespace Selvaria.Idm.Shared.Models;

/// <summary>
/// A signed-in user as the token describes it.
/// </summary>
public class UserModel
{
    public string UserName { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public int Id { get; set; }
    public List<string> Roles { get; set; } = [];
    public bool Disabled { get; set; }
}

/// <summary>
/// User token and refresh token with the token's expiry and its user.
/// </summary>
public class TokensModel
{
    public Guid Token { get; set; }
    public Guid RefreshToken { get; set; }
    public DateTime ExpireToken { get; set; }
    public UserModel User { get; set; } = new();
}

/// <summary>
/// Settings for new accounts; sign-up is offered only when they are valid.
/// </summary>
public class AccountCreateOptions
{
    public string? ApplicationName { get; set; }
    public List<string> Roles { get; set; } = [];
    public string? WebAddress { get; set; }
    public bool IsValid => !string.IsNullOrEmpty(ApplicationName) && !string.IsNullOrEmpty(WebAddress);
}
