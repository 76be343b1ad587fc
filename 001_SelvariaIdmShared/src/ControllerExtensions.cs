using System.Security.Claims;

using Microsoft.AspNetCore.Mvc;

using Selvaria.Idm.Shared.Exceptions;
using Selvaria.Idm.Shared.Models;

namespace Selvaria.Idm.Shared;

/// <summary>
/// Reads the caller of a controller action from the request's ClaimsPrincipal.
/// </summary>
public static class ControllerExtensions
{
    public static bool IsAuthorized(this ControllerBase controller)
        => controller.User.Identity?.IsAuthenticated == true;

    /// <summary>
    /// The caller's name, empty for an anonymous caller unless required, which throws then.
    /// </summary>
    public static string GetUserName(this ControllerBase controller, bool required)
    {
        var name = controller.IsAuthorized() ? controller.User.Identity!.Name : null;
        if (string.IsNullOrEmpty(name) && required)
            throw new AgException(IdmError.Unauthorized, "User is not authorized");
        return name ?? string.Empty;
    }

    public static List<string> GetRoles(this ControllerBase controller)
        => controller.User.Claims.Where(r => r.Type == ClaimTypes.Role).Select(r => r.Value).ToList();
}
