/*
 * Input for creating a category, with an optional parent and user and role lists that start empty.
 */
namespace IotPackagesCommon.Models;

public class ApiCreateCategory
{
    public required string Name { get; set; }
    public string? Description { get; set; }
    public long? ParentCategoryId { get; set; }
    public List<string> Users { get; set; } = [];
    public List<string> Roles { get; set; } = [];
}
