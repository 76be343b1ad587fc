/*
 * A category node that holds its subcategories and access rules; OrderChildren sorts each level by
 * Name, recursing through the whole subtree.
 */
namespace IotPackagesCommon.Models;

public class ApiCategory
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public long?  ParentCategoryId { get; set; }
    public List<ApiCategory> Children { get; set; } = [];
    public ApiSecurity Security { get; set; } = new();
    public void OrderChildren()
    {
        // Assigns a new sorted list rather than sorting in place.
        Children = Children.OrderBy(c => c.Name).ToList();
        foreach(var c in Children)
        {
            c.OrderChildren();
        }
    }
}
