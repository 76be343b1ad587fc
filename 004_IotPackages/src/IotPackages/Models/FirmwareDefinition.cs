/*
 * Builds firmware packages as zip files that hold up to five image files plus a JSON description,
 * and reads such packages back. FirmwareDefinitionModel is the serialized description: a title, a
 * version, a description and five FirmwareFile slots, each with a file name, offset and size.
 * FirmwareDefinition owns one model, a per-instance temp folder created on first use, and the path
 * of the package zip. Save gathers the images into the temp folder, writes the model beside them
 * as an .info file, and zips the folder into Data/Firmware under the working directory. Loading
 * reads only the .info entry, and ExtractToTempFolder pulls the images out later. Dispose deletes
 * the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Text.Json;


namespace IotPackages.Models
{
    /// <summary>
    /// Serialized description of a package; its file names are reduced to bare names before saving
    /// so they refer to entries inside the zip rather than to paths on the machine that built it.
    /// </summary>
    public class FirmwareDefinitionModel
    {
        public string Title { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to "0.0" so that Save, which refuses an empty version, accepts a freshly
        /// created model.
        /// </summary>
        public string Version { get; set; } = "0.0";
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Slots start as empty objects, but deserialized JSON can set them to null, which is why
        /// every method checks each slot for null.
        /// </summary>
        public FirmwareFile Bootloader { get; set; } = new FirmwareFile();
        public FirmwareFile Partitions { get; set; } = new FirmwareFile();
        public FirmwareFile BootApp0 { get; set; } = new FirmwareFile();
        public FirmwareFile Firmware { get; set; } = new FirmwareFile();
        public FirmwareFile Storage { get; set; } = new FirmwareFile();

        /// <summary>
        /// Rewrites each non-empty file name as basePath plus its bare name, e.g. "C:\build\fw.bin"
        /// with basePath "D:\tmp" becomes "D:\tmp\fw.bin"; null slots and empty names are left
        /// alone.
        /// </summary>
        public void UpdateFileLocations(string basePath)
        {
            if (Bootloader != null && !string.IsNullOrEmpty(Bootloader.Filename))
            {
                Bootloader.Filename = Path.Combine(basePath, Path.GetFileName(Bootloader.Filename));
            }
            if (Partitions != null && !string.IsNullOrEmpty(Partitions.Filename))
            {
                Partitions.Filename = Path.Combine(basePath, Path.GetFileName(Partitions.Filename));
            }
            if (BootApp0 != null && !string.IsNullOrEmpty(BootApp0.Filename))
            {
                BootApp0.Filename = Path.Combine(basePath, Path.GetFileName(BootApp0.Filename));
            }
            if (Firmware != null && !string.IsNullOrEmpty(Firmware.Filename))
            {
                Firmware.Filename = Path.Combine(basePath, Path.GetFileName(Firmware.Filename));
            }
            if (Storage != null && !string.IsNullOrEmpty(Storage.Filename))
            {
                Storage.Filename = Path.Combine(basePath, Path.GetFileName(Storage.Filename));
            }
        }

        /// <summary>
        /// Works the opposite way to UpdateFileLocations: each non-empty name is cut down to its
        /// last path segment, so "D:\tmp\fw.bin" becomes "fw.bin".
        /// </summary>
        public void RemoveFilePath()
        {
            if (Bootloader != null && !string.IsNullOrEmpty(Bootloader.Filename))
            {
                Bootloader.Filename = Path.GetFileName(Bootloader.Filename);
            }
            if (Partitions != null && !string.IsNullOrEmpty(Partitions.Filename))
            {
                Partitions.Filename = Path.GetFileName(Partitions.Filename);
            }
            if (BootApp0 != null && !string.IsNullOrEmpty(BootApp0.Filename))
            {
                BootApp0.Filename = Path.GetFileName(BootApp0.Filename);
            }
            if (Firmware != null && !string.IsNullOrEmpty(Firmware.Filename))
            {
                Firmware.Filename = Path.GetFileName(Firmware.Filename);
            }
            if (Storage != null && !string.IsNullOrEmpty(Storage.Filename))
            {
                Storage.Filename = Path.GetFileName(Storage.Filename);
            }
        }
    }

    public class FirmwareDefinition : IDisposable
    {
        /// <summary>
        /// Path of the .info file written by the last Save; it is deleted before the next one is
        /// written.
        /// </summary>
        private string? definitionFilename;
        /// <summary>
        /// Path of the package zip: set when a package is loaded and replaced by the path that Save
        /// writes.
        /// </summary>
        private string? compressedFilename;

        /// <summary>
        /// Null until TempExtractionFolder is first read; Dispose deletes the folder and resets
        /// this to null.
        /// </summary>
        private string? tempExtractionFolder;

        public FirmwareDefinition()
        {
            Definition = new FirmwareDefinitionModel();
        }

        /// <summary>
        /// Loads only the description; the images stay inside the zip until ExtractToTempFolder or
        /// Save extracts them. Throws InvalidDataException when the zip has no .info entry or that
        /// entry deserializes to null.
        /// </summary>
        public FirmwareDefinition(string filename)
        {
            Definition = ExtractFromZip(filename) ?? throw new InvalidDataException("Invalid file " + filename);
            compressedFilename = filename;

            Definition.RemoveFilePath();
        }

        /// <summary>
        /// Pairs an existing model with a package path; the file names in def are cut down to bare
        /// names, so def is changed in place.
        /// </summary>
        public FirmwareDefinition(string filename, FirmwareDefinitionModel def)
        {
            Definition = def ?? throw new ArgumentNullException(nameof(def));
            compressedFilename = filename;
            Definition.RemoveFilePath();
        }
            
        public FirmwareDefinitionModel Definition { get; set; }

        /// <summary>
        /// Created on first read as &lt;system temp&gt;/IotFirmware/&lt;new GUID&gt;, so each
        /// instance gets its own folder; later reads return the same path.
        /// </summary>
        public string TempExtractionFolder
        {
            get
            {
                if (string.IsNullOrEmpty(tempExtractionFolder))
                {
                    tempExtractionFolder = Path.Combine(Path.GetTempPath(), "IotFirmware", Guid.NewGuid().ToString());
                    Directory.CreateDirectory(tempExtractionFolder);
                }
                return tempExtractionFolder;
            }
        }
        public string? PackageFilename
        {
            get => compressedFilename;
        }

        /// <summary>
        /// Returns false without touching the disk when the title or version is empty. Otherwise it
        /// collects the images into the temp folder, replaces the .info file, then zips the whole
        /// folder and overwrites any package with the same name.
        /// </summary>
        public bool Save()
        {
            if (Definition == null || string.IsNullOrEmpty(Definition.Title) || string.IsNullOrEmpty(Definition.Version))
            {
                return false;
            }

            // When a package already exists, the images come from its zip; otherwise each slot's
            // file is copied from wherever its name points.
            if (!string.IsNullOrEmpty(compressedFilename) && File.Exists(compressedFilename))
            {
                ExtractToTempFolder();
            }
            else
            {
                List<FirmwareFile> allFiles = new List<FirmwareFile>(
                    new FirmwareFile[] { Definition.BootApp0, Definition.Bootloader, Definition.Partitions, Definition.Firmware, Definition.Storage });
                PrepareTempFile(allFiles);
            }

            // Removes the .info file from an earlier Save, so that a changed title or version
            // leaves only one .info file in the folder; ExtractFromZip reads only the first one it
            // finds.
            if (!string.IsNullOrEmpty(definitionFilename) && File.Exists(definitionFilename))
            {
                File.Delete(definitionFilename);
            }
            // Title and version name both files; characters not allowed in a file name, separators
            // among them, become "_" so the files stay in their folders.
            var packageName = string.Join("_", (Definition.Title + " " + Definition.Version).Split(Path.GetInvalidFileNameChars()));
            // For example, title "Sensor" and version "1.2" give "Sensor 1.2.info"; the space is a
            // valid file-name character and is kept.
            definitionFilename = Path.Combine(TempExtractionFolder, packageName + ".info");
            // Names are cut down to bare file names before serializing so the JSON matches the
            // flat layout of files inside the zip.
            Definition.RemoveFilePath();

            var options = new JsonSerializerOptions
            {
                WriteIndented = true
            };

            // Serialize the object to JSON string
            string jsonString = JsonSerializer.Serialize(Definition, options);
            File.WriteAllText(definitionFilename, jsonString);

            // The output path is resolved against the current working directory, so the package
            // lands somewhere else if that directory changes.
            compressedFilename = Path.Combine(Path.GetFullPath("Data/Firmware"), packageName + ".zip");
            Directory.CreateDirectory(Path.GetDirectoryName(compressedFilename)??string.Empty);

            // The old zip must be deleted first because ZipFile.CreateFromDirectory throws when
            // the destination file already exists.
            if (File.Exists(compressedFilename))
            {
                File.Delete(compressedFilename);
            }

            // Passing false for includeBaseDirectory puts the images and the .info file at the
            // root of the archive, where the lookups by bare file name expect them.
            ZipFile.CreateFromDirectory( TempExtractionFolder, compressedFilename, CompressionLevel.Optimal, false);
            return true;
        }

        /// <summary>
        /// Errors while deleting are swallowed; on failure the field keeps its path, so a later
        /// Dispose tries again.
        /// </summary>
        public void Dispose()
        {
            if (string.IsNullOrEmpty(tempExtractionFolder)==false && Directory.Exists(tempExtractionFolder))
            {
                try
                {
                    Directory.Delete(tempExtractionFolder, true);
                    tempExtractionFolder = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// Does nothing unless a package exists on disk and a model is set. Otherwise it copies
        /// every entry except .info files into the temp folder, overwriting existing files, and
        /// then points each slot at its copy there.
        /// </summary>
        public void ExtractToTempFolder()
        {
            if (string.IsNullOrEmpty(compressedFilename) || File.Exists(compressedFilename)==false || Definition==null)
                return;
            // The trailing separator stops the prefix test below from accepting a sibling folder
            // such as ".../abc2" when the root is ".../abc".
            var extractionRoot = Path.GetFullPath(TempExtractionFolder);
            if (!extractionRoot.EndsWith(Path.DirectorySeparatorChar))
                extractionRoot += Path.DirectorySeparatorChar;
            using (ZipArchive archive = ZipFile.OpenRead(compressedFilename))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    if (Path.GetExtension(entry.Name).Equals(".info", StringComparison.OrdinalIgnoreCase))
                        continue;
                    var destinationPath = Path.GetFullPath(Path.Combine(TempExtractionFolder, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    // Entries whose resolved path falls outside the temp folder, such as
                    // "../x.bin", are skipped.
                    if (!destinationPath.StartsWith(extractionRoot, StringComparison.OrdinalIgnoreCase))
                        continue;

                    try
                    {
                        // An entry that fails to extract is skipped, and a slot whose file is
                        // therefore missing gets an empty name in PrepareFirmwareFile.
                        entry.ExtractToFile(destinationPath, true);
                    }
                    catch { }
                }
            }
            PrepareFirmwareFile(Definition.Bootloader);
            PrepareFirmwareFile(Definition.Partitions);
            PrepareFirmwareFile(Definition.BootApp0);
            PrepareFirmwareFile(Definition.Firmware);
            PrepareFirmwareFile(Definition.Storage);
        }

        /// <summary>
        /// Makes a slot point inside the temp folder. A name that does not exist as given is looked
        /// up by its bare name in the temp folder and set to empty if it is not found there either.
        /// An existing file outside the folder is copied in, overwriting any file of that name, and
        /// the slot is repointed to the copy.
        /// </summary>
        private void PrepareFirmwareFile(FirmwareFile? file) 
        {
            if (file != null && string.IsNullOrEmpty(file.Filename) == false)
            {
                if (File.Exists(file.Filename) == false)
                {
                    file.Filename = Path.Combine(TempExtractionFolder, Path.GetFileName(file.Filename));
                    if (File.Exists(file.Filename) == false)
                    {
                        file.Filename = string.Empty;
                        return;
                    }
                }
                // Files already inside the temp folder are used where they are, without copying.
                if (file.Filename.StartsWith(TempExtractionFolder))
                {
                    return;
                }
                var newNname = Path.Combine(TempExtractionFolder, Path.GetFileName(file.Filename));
                File.Copy(file.Filename, newNname, true);
                file.Filename = newNname;
            }
        }

        /// <summary>
        /// Deletes the package zip and clears its path; errors are swallowed and leave the path
        /// set.
        /// </summary>
        public void RemoveCompressedFile()
        {
            if (string.IsNullOrEmpty(compressedFilename) == false && File.Exists(compressedFilename))
            {
                try
                {
                    File.Delete(compressedFilename);
                    compressedFilename = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// Also sets compressedFilename as a side effect. Reads the first entry with an .info
        /// extension at any folder depth and matches JSON property names case-insensitively;
        /// returns null when no such entry exists.
        /// </summary>
        private FirmwareDefinitionModel? ExtractFromZip(string zipFilename)
        {
            compressedFilename = zipFilename;
            using (ZipArchive archive = ZipFile.OpenRead(compressedFilename))
            {
                var infoFile = archive.Entries.FirstOrDefault(e => Path.GetExtension(e.Name).Equals(".info", StringComparison.OrdinalIgnoreCase));

                if (infoFile != null)
                {
                    using (var stream = infoFile.Open())
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        var jsonString = reader.ReadToEnd();
                        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                        var ret = JsonSerializer.Deserialize<FirmwareDefinitionModel>(jsonString, options);
                        if (ret != null)
                        {
                            ret.RemoveFilePath();
                        }
                        return ret;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike PrepareFirmwareFile, this leaves a slot whose file does not exist unchanged
        /// instead of clearing it. Each existing file is copied in under its bare name, so two
        /// slots with the same file name end up sharing one copy, the later overwriting the
        /// earlier.
        /// </summary>
        private void PrepareTempFile(List<FirmwareFile> lst)
        {
            foreach (var file in lst) 
            {
                if (file == null || string.IsNullOrEmpty(file.Filename) || File.Exists(file.Filename)==false)
                {
                    continue; 
                }
                var newNname = Path.Combine(TempExtractionFolder, Path.GetFileName(file.Filename));
                File.Copy(file.Filename, newNname, true);
                file.Filename = newNname;
            }
        }
    }

    /// <summary>
    /// One image in a package; Offest and Size default to 0, and UiFirmwareModel treats a
    /// Bootloader Size of 0 as meaning no layout has been assigned yet.
    /// </summary>
    public class FirmwareFile
    {
        public string Filename { get; set; }
        public int Offest { get; set; } = 0;
        public int Size { get; set; } = 0;

        public FirmwareFile() { }
    }
}
