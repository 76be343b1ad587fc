/*
 * Checks two recursive helpers on category trees. SecurityFilter must drop every category the
 * caller's roles and user name do not admit, together with its whole subtree. OrderChildren must
 * sort children by name on every level.
 */
using IotPackagesCommon;
using IotPackagesCommon.Models;

namespace IotControl.Tests;

public class CategoryTreeTests
{
    /// <summary>
    /// Null roles or users become empty lists, which the test expects to leave a category open to
    /// anyone, as with Public and Sub.
    /// </summary>
    private static ApiCategory Category(string name, List<string>? roles = null, List<string>? users = null, params ApiCategory[] children)
        => new() { Name = name, Security = new ApiSecurity { Roles = roles ?? [], Users = users ?? [] }, Children = [.. children] };

    [Fact]
    public void SecurityFilterDropsWhatTheCallerMayNotSeeAtEveryDepth()
    {
        var tree = new List<ApiCategory>
        {
            Category("Public", null, null,
                Category("Bob's", null, ["Bob"]),
                Category("Admins", ["admin"]),
                Category("Sub", null, null,
                    Category("Devs", ["Dev"]),
                    Category("Others", ["other"], ["alice"]))),
            Category("Hidden", ["admin"], null, Category("Inner")),
        };

        // Role "dev" against "Dev" and user "BOB" against "Bob" differ only in case, so keeping
        // Devs and Bob's needs case-insensitive matching; Hidden goes together with its child
        // Inner.
        var seen = tree.SecurityFilter(["dev"], "BOB")!.ToList();

        var root = Assert.Single(seen);
        Assert.Equal("Public", root.Name);
        Assert.Equal(["Bob's", "Sub"], root.Children.Select(c => c.Name));
        Assert.Equal(["Devs"], root.Children[1].Children.Select(c => c.Name));
        Assert.Null(((List<ApiCategory>?)null).SecurityFilter(["dev"], "bob"));
    }

    [Fact]
    public void OrderChildrenOrdersEveryLevel()
    {
        var root = Category("root", null, null,
            Category("b", null, null, Category("z"), Category("y")),
            Category("a"));

        root.OrderChildren();

        Assert.Equal(["a", "b"], root.Children.Select(c => c.Name));
        Assert.Equal(["y", "z"], root.Children[1].Children.Select(c => c.Name));
    }
}
