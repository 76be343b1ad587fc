// Stand-in for the package server's routes, exactly as IotPackagesApiClient calls them. Reading
// needs a signed-in user; every change needs the admin role.
using IotPackagesCommon;
using IotPackagesCommon.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Selvaria.Idm.Shared;

namespace IotPackagesServer;

[ApiController]
[Authorize]
[Route("api/categories")]
public class CategoriesController(PackageStore store) : ControllerBase
{
    private const string Admin = "admin";

    [HttpGet("tree")]
    public IActionResult GetTree()
    {
        lock (store.Sync)
            return Ok(store.Tree(null).SecurityFilter(this.GetRoles(), this.GetUserName(false)));
    }

    [HttpGet("{id}/packages")]
    public IActionResult GetPackages(long id)
    {
        lock (store.Sync)
            return Ok(store.Packages.Where(p => p.CategoryId == id).ToList());
    }

    [Authorize(Roles = Admin)]
    [HttpPost]
    public IActionResult Add([FromBody] ApiCreateCategory request)
    {
        lock (store.Sync)
        {
            if (request.ParentCategoryId != null && store.Categories.All(c => c.Id != request.ParentCategoryId))
                return NotFound();
            var category = new ApiCategory
            {
                Id = store.NewId(),
                Name = request.Name,
                Description = request.Description,
                ParentCategoryId = request.ParentCategoryId,
                Security = new ApiSecurity { Roles = request.Roles, Users = request.Users }
            };
            store.Categories.Add(category);
            return Ok(category);
        }
    }

    [Authorize(Roles = Admin)]
    [HttpPut("{id}/move")]
    public IActionResult Move(long id, [FromQuery] long targetCategoryId)
    {
        lock (store.Sync)
        {
            var category = store.Categories.FirstOrDefault(c => c.Id == id);
            if (category == null || store.Categories.All(c => c.Id != targetCategoryId)) return NotFound();
            if (store.IsBelow(targetCategoryId, id)) return BadRequest();
            category.ParentCategoryId = targetCategoryId;
            return Ok();
        }
    }

    [Authorize(Roles = Admin)]
    [HttpPost("{id}/security")]
    public IActionResult Secure(long id, [FromBody] ApiSecurity security)
    {
        lock (store.Sync)
        {
            var category = store.Categories.FirstOrDefault(c => c.Id == id);
            if (category == null) return NotFound();
            category.Security = security;
            return Ok();
        }
    }

    [Authorize(Roles = Admin)]
    [HttpDelete("{id}")]
    public IActionResult Delete(long id)
    {
        lock (store.Sync)
        {
            if (store.Categories.All(c => c.Id != id)) return NotFound();
            if (store.Categories.Any(c => c.ParentCategoryId == id) || store.Packages.Any(p => p.CategoryId == id))
                return Conflict();
            store.Categories.RemoveAll(c => c.Id == id);
            return Ok();
        }
    }

    [Authorize(Roles = Admin)]
    [HttpPut("package/type")]
    public IActionResult ChangeType([FromBody] ApiChangePackageType request)
    {
        lock (store.Sync)
        {
            var package = store.Packages.FirstOrDefault(p => p.Id == request.PackageId);
            if (package == null) return NotFound();
            package.PackageType = request.NewPackageType;
            return Ok();
        }
    }

    [Authorize(Roles = Admin)]
    [HttpPut("package/{packageId}/move")]
    public IActionResult MovePackage(long packageId, [FromQuery] long targetCategoryId)
    {
        lock (store.Sync)
        {
            var package = store.Packages.FirstOrDefault(p => p.Id == packageId);
            if (package == null || store.Categories.All(c => c.Id != targetCategoryId)) return NotFound();
            package.CategoryId = targetCategoryId;
            return Ok();
        }
    }
}

[ApiController]
[Authorize]
[Route("api/binaries")]
public class BinariesController(PackageStore store) : ControllerBase
{
    [Authorize(Roles = "admin")]
    [HttpPost("add")]
    public async Task<IActionResult> Add([FromForm] string title, [FromForm] string version, [FromForm] string? description,
        [FromForm] long categoryId, [FromForm] PackageType packageType, IFormFile file)
    {
        ApiPackageVersion added;
        lock (store.Sync)
        {
            if (store.Categories.All(c => c.Id != categoryId)) return NotFound();
            var package = store.Packages.FirstOrDefault(p => p.CategoryId == categoryId && p.Name == title);
            if (package == null)
            {
                package = new ApiPackage { Id = store.NewId(), Name = title, CategoryId = categoryId, PackageType = packageType };
                store.Packages.Add(package);
            }
            added = new ApiPackageVersion { Id = store.NewId(), VersionNumber = version, Description = description, ReleaseDate = DateTime.UtcNow, FileName = Path.GetFileName(file.FileName) };
            package.Versions.Add(added);
        }
        var path = store.FilePath(added);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await using (var target = System.IO.File.Create(path))
            await file.CopyToAsync(target);
        return Ok(added);
    }

    [HttpGet]
    public IActionResult Download([FromQuery] long id)
    {
        lock (store.Sync)
        {
            var found = store.FindVersion(id);
            if (found == null || !System.IO.File.Exists(store.FilePath(found.Value.Version))) return NotFound();
            return PhysicalFile(store.FilePath(found.Value.Version), "application/octet-stream", found.Value.Version.FileName);
        }
    }

    [Authorize(Roles = "admin")]
    [HttpDelete]
    public IActionResult Delete([FromQuery] long id)
    {
        lock (store.Sync)
        {
            var found = store.FindVersion(id);
            if (found == null) return NotFound();
            var (package, version) = found.Value;
            package.Versions.Remove(version);
            if (package.Versions.Count == 0) store.Packages.Remove(package);
            System.IO.File.Delete(store.FilePath(version));
            return Ok();
        }
    }
}
