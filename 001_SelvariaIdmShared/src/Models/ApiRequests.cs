/*
 * Request bodies for the identity service: login credentials, a reference to an issued token, a
 * token refresh, a password change, a change of user info, and the creation and confirmation of an
 * account. Non-nullable strings start as empty, so a freshly built request never holds null in
 * them.
 */
namespace Selvaria.Idm.Shared.Models;

public class ApiRequestLogin
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}

public class ApiTokenReference
{
    public Guid Token { get; set; }
}

public class ApiRequestRefreshToken
{
    public Guid Token { get; set; }
    public Guid RefreshToken { get; set; }
}

public class ApiRequestPasswordChange
{
    public Guid Token { get; set; }
    public string OldPassword { get; set; } = string.Empty;
    public string NewPassword { get; set; } = string.Empty;
}

/// <summary>
/// New full name and e-mail of the user that Token belongs to.
/// </summary>
public class ApiRequestChangeUserInfo
{
    public Guid Token { get; set; }
    /// <summary>
    /// FullName and Email may be null here, while the non-nullable strings of the other requests
    /// start empty.
    /// </summary>
    public string? FullName { get; set; }
    public string? Email { get; set; }
}

public class ApiNewAccountRequest
{
    public string Email { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, like the matching fields of AccountCreateOptions, whose IsValid needs both to be
    /// non-empty.
    /// </summary>
    public string? ApplicationName { get; set; }
    public string? WebAddress { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so a request built without roles needs no null check.
    /// </summary>
    public List<string> Roles { get; set; } = [];
}

public class ApiConfirmAccountRequest
{
    public string Key { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
}
