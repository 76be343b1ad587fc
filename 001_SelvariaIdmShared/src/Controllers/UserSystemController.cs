/*
 * Returns an anonymous object telling clients whether account creation is enabled, the configured
 * application name (or "NA") and the assembly version.
 */
using Microsoft.AspNetCore.Mvc;

using Selvaria.Idm.Shared.Models;

namespace Selvaria.Idm.Shared.Controllers;

/// <summary>
/// IDM information about the system
/// </summary>
[ApiController]
[Route("api/usersystem")]
public class UserSystemController : ControllerBase
{
    private readonly IIdmOptions idmOptions;
    private readonly AccountCreateOptions accountOptions;

    public UserSystemController(IIdmOptions idmOptions, AccountCreateOptions accountOptions)
    {
        this.idmOptions = idmOptions;
        this.accountOptions = accountOptions;
    }

    /// <summary>
    /// Get information about the system
    /// </summary>
    [HttpGet("info")]
    public async Task<IActionResult> GetUserSystemInfo()
    {
        // GetExecutingAssembly returns the assembly that contains this controller, not the host
        // application. A missing version shows as "??".
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        var info = new
        {
            CanCreateAccount = accountOptions.IsValid,
            AppName = accountOptions.ApplicationName ?? "NA",
            Version = version?.ToString() ?? "??"
        };
        return Ok(info);
    }
}
