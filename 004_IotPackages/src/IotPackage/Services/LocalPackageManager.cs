/*
 * Holds the server's category tree and packages in Local, which is read from the JSON file named
 * by LocalDataFile at construction and written back by SaveLocalData after each change.
 * SynchronizeCategoriesAsync replaces Local from the server and carries over the local file path
 * of each version already downloaded. An upload ends with such a synchronization. Versions are
 * looked up in Local by package id and version id, so a version missing there can't be downloaded
 * or deleted locally.
 */
using IotPackage.Models.Config;
using IotPackage.Models.LocalPackages;
using IotPackages.Services;
using IotPackagesCommon.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IotPackage.Services
{
    /// <summary>
    /// Keeps a local copy of the server's categories and packages, and the downloaded versions.
    /// </summary>
    public class LocalPackageManager
    {
        private readonly IotPackagesApiClient client;
        private readonly PackageManagerConfig config;
        private readonly ILogger<LocalPackageManager> logger;

        public LocalPackageManager(IotPackagesApiClient client, PackageManagerConfig config, ILogger<LocalPackageManager> logger)
        {
            this.client = client;
            this.config = config;
            this.logger = logger;
            // A missing, unreadable or invalid file gives empty data, so Local is never null.
            Local = LoadLocalData();
        }

        public LocalPackageData Local { get; private set; }

        /// <summary>
        /// Fetches the category tree and every category's packages; versions already downloaded
        /// keep their local file. False when no user is signed in.
        /// </summary>
        public async Task<bool> SynchronizeCategoriesAsync(CancellationToken ct)
        {
            // Returns false without touching Local when the client can't confirm a signed-in user.
            if (!await client.EnsureAuthonticate()) return false;

            var categories = await client.GetCategoriesTreeAsync(ct);
            var packages = new List<ApiPackage>();
            // Flatten lists each parent before its children at any depth, so packages of every
            // nested category are fetched, with one request per category.
            foreach (var category in Flatten(categories))
            {
                packages.AddRange(await client.GetPackagesAsync(category.Id, ct));
            }
            // The client answers a cancelled call with an empty list, which must not replace the data.
            ct.ThrowIfCancellationRequested();

            foreach (var package in packages)
            {
                foreach (var version in package.Versions)
                {
                    // Versions come from the server without local paths; each one takes the path
                    // recorded for the same package and version id in the old Local, or null if it
                    // was never downloaded.
                    version.LocalFileName = GetPackageVersion(package.Id, version.Id)?.LocalFileName;
                }
            }

            // Local is replaced whole, so categories and packages gone from the server also
            // disappear from the list, while their files stay on disk.
            Local = new LocalPackageData { Categories = categories, Packages = packages, LastSyncTime = DateTime.UtcNow };
            SaveLocalData();
            return true;
        }

        public ApiPackageVersion? GetPackageVersion(long packageId, long versionId)
            => Local.Packages.FirstOrDefault(p => p.Id == packageId)?.Versions.FirstOrDefault(v => v.Id == versionId);

        /// <summary>
        /// Streams the version's binary to a local file, reporting 0-100 as it goes.
        /// </summary>
        public async Task<bool> DownloadPackageVersionAsync(long packageId, long versionId, IProgress<double> progress, CancellationToken ct)
        {
            var version = GetPackageVersion(packageId, versionId);
            if (version == null) return false;

            await using var stream = await client.DownloadPackageAsync(versionId, ct);
            if (stream == null) return false;

            // For example, package 7, version 12 and file fw.bin give DownloadFolder/7/12/fw.bin
            // as an absolute path; GetFileName strips any folders from the server's name, and a
            // missing name becomes 12.bin.
            var fileName = Path.GetFullPath(Path.Combine(config.DownloadFolder, packageId.ToString(), versionId.ToString(),
                Path.GetFileName(version.FileName ?? versionId + ".bin")));
            Directory.CreateDirectory(Path.GetDirectoryName(fileName)!);
            // Progress needs a known total, so a stream that can't seek reports nothing until the
            // final 100.
            long length = stream.CanSeek ? stream.Length : 0;
            try
            {
                await using var file = File.Create(fileName);
                var buffer = new byte[81920];
                int read;
                while ((read = await stream.ReadAsync(buffer, ct)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), ct);
                    // With a 1,000,000-byte stream, the first 81,920-byte chunk reports 8.192.
                    if (length > 0) progress.Report(100.0 * file.Length / length);
                }
            }
            catch
            {
                // A failed or cancelled download removes the partial file before the exception
                // goes on, so no partial file gets recorded.
                File.Delete(fileName);
                throw;
            }
            progress.Report(100);

            version.LocalFileName = fileName;
            SaveLocalData();
            return true;
        }

        /// <summary>
        /// Uploads the file as a new version, then synchronizes so that it shows.
        /// </summary>
        public async Task<bool> UploadPackageVersionAsync(string? fileName, ApiUploadInfo info)
        {
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName)) return false;

            await using (var stream = File.OpenRead(fileName))
            {
                // The stream is closed before synchronizing, and a rejected upload returns false
                // without synchronizing.
                if (!await client.UploadPackageAsync(info, stream, Path.GetFileName(fileName))) return false;
            }
            // The result is the synchronization's, so an accepted upload can still report false.
            return await SynchronizeCategoriesAsync(CancellationToken.None);
        }

        public bool DeleteLocalPackageVersion(long packageId, long versionId)
        {
            // False when the version is unknown, has no local file, or the delete throws; the
            // entry itself stays in Local, with its path cleared on success.
            if (!DeleteLocalFile(GetPackageVersion(packageId, versionId))) return false;
            SaveLocalData();
            return true;
        }

        /// <summary>
        /// Deletes the version on the server, then its local file and its entry; a package left
        /// without versions goes too, as on the server.
        /// </summary>
        public async Task<bool> DeleteRemotePackageVersion(long packageId, long versionId)
        {
            if (!await client.DeletePackageVersionAsync(versionId)) return false;

            // Runs only after the server confirmed the delete; a local file that can't be deleted
            // is logged and doesn't change the true result.
            DeleteLocalFile(GetPackageVersion(packageId, versionId));
            var package = Local.Packages.FirstOrDefault(p => p.Id == packageId);
            if (package != null)
            {
                package.Versions.RemoveAll(v => v.Id == versionId);
                if (package.Versions.Count == 0) Local.Packages.Remove(package);
            }
            SaveLocalData();
            return true;
        }

        public void SaveLocalData()
        {
            var path = Path.GetFullPath(config.LocalDataFile);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Serializes the whole of Local, including local file paths, so downloads are still
            // known after a restart.
            File.WriteAllText(path, JsonSerializer.Serialize(Local));
        }

        private bool DeleteLocalFile(ApiPackageVersion? version)
        {
            if (version == null || string.IsNullOrEmpty(version.LocalFileName)) return false;
            try
            {
                File.Delete(version.LocalFileName);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to delete {File}", version.LocalFileName);
                return false;
            }
            version.LocalFileName = null;
            return true;
        }

        private LocalPackageData LoadLocalData()
        {
            var path = Path.GetFullPath(config.LocalDataFile);
            try
            {
                if (File.Exists(path)) return JsonSerializer.Deserialize<LocalPackageData>(File.ReadAllText(path)) ?? new();
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Failed to read local package data {File}", path);
            }
            return new();
        }

        /// <summary>
        /// For A with child B, whose child is C, and a sibling D, this yields A, B, C, D.
        /// </summary>
        private static IEnumerable<ApiCategory> Flatten(IEnumerable<ApiCategory> categories)
            => categories.SelectMany(c => Flatten(c.Children).Prepend(c));
    }
}
