/*
 * Access rules for a category, as lists of role and user names, where both lists being empty means
 * public.
 */
using System.Text.Json.Serialization;

namespace IotPackagesCommon.Models;

public class ApiSecurity
{
    /// <summary>
    /// Computed from the two lists, so it is left out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsPublic { get => !Roles.Any() && !Users.Any(); }
    public List<string> Roles { get; set; } = [];
    public List<string> Users { get; set; } = [];
    /// <summary>
    /// Grants access if the rules are public, if username matches a Users entry, or if any passed
    /// role matches a Roles entry, with every comparison ignoring case.
    /// </summary>
    public bool IsUserAuthorized(List<string>? roles, string? username, bool pub)
    {
        if(IsPublic) return true;
        if(!string.IsNullOrEmpty(username))
        {
            if(Users.Any(v => v.Equals(username, StringComparison.InvariantCultureIgnoreCase)))
            {
                return true;
            }
        }
        if(roles != null && roles.Any())
        {
            foreach(var role in roles)
            {
                if(Roles.Any(r => r.Equals(role, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return true;
                }
            }
        }
        return false;
    }
}
