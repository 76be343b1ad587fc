/*
 * Runs LocalPackageManager and IotPackagesApiClient against the package server that ServerFixture
 * provides, with a temporary folder for the manager's data file and downloads. One test drives a
 * package through upload, download, type change and both deletes. One shows that a client without
 * a signed-in user gets empty, null or false results. One shows that a plain user's changes are
 * refused.
 */
using IotPackage.Models.Authorization;
using IotPackage.Models.Config;
using IotPackage.Services;
using IotPackages.Services;
using IotPackagesCommon.Models;
using Microsoft.Extensions.Logging.Abstractions;

namespace IotControl.Tests;

public class LocalPackageManagerTests(ServerFixture server) : IClassFixture<ServerFixture>, IDisposable
{
    /// <summary>
    /// xUnit creates the class anew for each test, so every test gets its own folder, removed with
    /// all its contents in Dispose.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("iotlocal-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Each call builds a fresh client and manager over the same data file and download folder, so
    /// managers made in one test point at the same local files.
    /// </summary>
    private (IotPackagesApiClient Client, LocalPackageManager Manager) Connect(UserInfo user)
    {
        var client = new IotPackagesApiClient(NullLogger<IotPackagesApiClient>.Instance, server.CreateClient(), new AuthorizationConfig(), user);
        var config = new PackageManagerConfig { LocalDataFile = Path.Combine(folder, "packages.json"), DownloadFolder = Path.Combine(folder, "Packages") };
        return (client, new LocalPackageManager(client, config, NullLogger<LocalPackageManager>.Instance));
    }

    /// <summary>
    /// Signs in through the fixture with the name doubling as the password and keeps the returned
    /// token as text.
    /// </summary>
    private async Task<UserInfo> SignedIn(string name, UserAccountType accountType)
        => new() { UserName = name, Token = (await server.Login(name, name)).Token.ToString(), AccountType = accountType };

    [Fact]
    public async Task ManagerUploadsDownloadsRetypesAndDeletesAPackage()
    {
        var (client, manager) = Connect(await SignedIn("admin", UserAccountType.Admin));
        var category = await client.AddCategoryAsync(new ApiCreateCategory { Name = "Tools" });
        var file = Path.Combine(folder, "tool.bin");
        File.WriteAllBytes(file, [9, 8, 7]);

        // A successful upload also lands in the manager's Local data, category included, before
        // any sync is run.
        Assert.True(await manager.UploadPackageVersionAsync(file, new ApiUploadInfo { Title = "Tool", Version = "2.0", CategoryId = category!.Id, PackageType = PackageType.Application }));
        Assert.Contains(manager.Local.Categories, c => c.Name == "Tools");
        var package = Assert.Single(manager.Local.Packages);
        var version = Assert.Single(package.Versions);
        Assert.Equal("2.0", version.VersionNumber);

        Assert.True(await manager.DownloadPackageVersionAsync(package.Id, version.Id, new Progress<double>(), CancellationToken.None));
        Assert.True(await manager.SynchronizeCategoriesAsync(CancellationToken.None));
        // A new manager with no signed-in user still finds the download's local path, so the
        // record outlives the manager that made it.
        var local = Connect(new UserInfo()).Manager.GetPackageVersion(package.Id, version.Id)!.LocalFileName;
        Assert.Equal([9, 8, 7], File.ReadAllBytes(local!));

        // The type is changed through the client alone, so the manager's Local data shows the new
        // type only after the next sync.
        Assert.True(await client.ChangePackageTypeAsync(new ApiChangePackageType { PackageId = package.Id, NewPackageType = PackageType.Files }));
        Assert.True(await manager.SynchronizeCategoriesAsync(CancellationToken.None));
        Assert.Equal(PackageType.Files, Assert.Single(manager.Local.Packages).PackageType);

        Assert.True(manager.DeleteLocalPackageVersion(package.Id, version.Id));
        Assert.False(File.Exists(local));
        // A second local delete finds nothing left and returns false.
        Assert.False(manager.DeleteLocalPackageVersion(package.Id, version.Id));
        Assert.True(await manager.DeleteRemotePackageVersion(package.Id, version.Id));
        Assert.Empty(manager.Local.Packages);
        // Syncing confirms that the server no longer lists the package once its only version is
        // gone.
        Assert.True(await manager.SynchronizeCategoriesAsync(CancellationToken.None));
        Assert.Empty(manager.Local.Packages);
    }

    [Fact]
    public async Task WithoutASignedInUserTheClientGivesEmptyResultsAndFalse()
    {
        // With an empty UserInfo every call must come back as an empty list, null or false rather
        // than throwing.
        var (client, manager) = Connect(new UserInfo());

        Assert.Empty(await client.GetCategoriesTreeAsync());
        Assert.Empty(await client.GetPackagesAsync(1));
        Assert.Null(await client.DownloadPackageAsync(1));
        Assert.Null(await client.AddCategoryAsync(new ApiCreateCategory { Name = "x" }));
        Assert.False(await client.DeleteCategoryAsync(1));
        Assert.False(await manager.SynchronizeCategoriesAsync(CancellationToken.None));
    }

    [Fact]
    public async Task APlainUserCannotUpload()
    {
        var (adminClient, admin) = Connect(await SignedIn("admin", UserAccountType.Admin));
        var category = await adminClient.AddCategoryAsync(new ApiCreateCategory { Name = "Shared" });
        var (client, manager) = Connect(await SignedIn("user", UserAccountType.User));
        var file = Path.Combine(folder, "doc.txt");
        File.WriteAllText(file, "doc");

        Assert.Null(await client.AddCategoryAsync(new ApiCreateCategory { Name = "Docs" }));
        Assert.False(await manager.UploadPackageVersionAsync(file, new ApiUploadInfo { Title = "Doc", Version = "1", CategoryId = category!.Id, PackageType = PackageType.Documents }));
        // The admin's sync checks on the server that the refused upload left no Doc package
        // behind.
        Assert.True(await admin.SynchronizeCategoriesAsync(CancellationToken.None));
        Assert.DoesNotContain(admin.Local.Packages, p => p.Name == "Doc");
    }
}
