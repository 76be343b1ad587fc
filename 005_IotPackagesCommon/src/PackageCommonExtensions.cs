/*
 * Filters a category tree down to the categories a given user and set of roles may see.
 */
using IotPackagesCommon.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IotPackagesCommon;

public static class PackageCommonExtensions
{
    public static IEnumerable<ApiCategory>? SecurityFilter(this IEnumerable<ApiCategory>? list, List<string>? roles, string? username)
    {
        if (list == null) return null;
        bool pub = roles == null || string.IsNullOrEmpty(username);
        var m = list.Where(cat => cat.Security.IsUserAuthorized(roles, username, pub)).ToList();
        // Recurses into each kept category and replaces its Children with the filtered list, so a
        // denied category hides its whole subtree.
        m.ForEach(cat => cat.Children = cat.Children.SecurityFilter(roles, username)?.ToList() ?? []);
        return m;
    }
}
