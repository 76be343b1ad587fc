// Stand-in for the package server's storage: categories, packages and versions in memory, the
// uploaded binaries in a folder.
using IotPackagesCommon.Models;

namespace IotPackagesServer;

public class PackageStore(string folder)
{
    private readonly List<ApiCategory> categories = [];
    private readonly List<ApiPackage> packages = [];
    private long nextId = 1;

    public object Sync { get; } = new();
    public List<ApiCategory> Categories => categories;
    public List<ApiPackage> Packages => packages;

    public long NewId() => nextId++;

    /// <summary>
    /// A fresh copy of the tree below parentId, so filtering never changes the stored categories.
    /// </summary>
    public List<ApiCategory> Tree(long? parentId) => categories
        .Where(c => c.ParentCategoryId == parentId)
        .Select(c => new ApiCategory { Id = c.Id, Name = c.Name, Description = c.Description, ParentCategoryId = c.ParentCategoryId, Security = c.Security, Children = Tree(c.Id) })
        .ToList();

    public bool IsBelow(long categoryId, long ancestorId)
    {
        for (var c = categories.FirstOrDefault(r => r.Id == categoryId); c != null; c = categories.FirstOrDefault(r => r.Id == c.ParentCategoryId))
            if (c.Id == ancestorId) return true;
        return false;
    }

    public (ApiPackage Package, ApiPackageVersion Version)? FindVersion(long versionId)
    {
        foreach (var package in packages)
            foreach (var version in package.Versions.Where(v => v.Id == versionId))
                return (package, version);
        return null;
    }

    public string FilePath(ApiPackageVersion version)
        => Path.Combine(folder, $"{version.Id}_{Path.GetFileName(version.FileName)}");
}
