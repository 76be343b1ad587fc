/*
 * PackagesManager loads every *.zip in Data/Firmware, resolved against the current working
 * directory, as a FirmwareDefinition and disposes them on Reload or Dispose. PackageUploader takes
 * one definition and fills an IUiUploadProgress with its title, version and five flash items. It
 * then flashes a device by running esptool as "py -m esptool". Upload is the entry point: it
 * checks that the serial port opens, reads chip details with flash-id, and writes the checked,
 * available items with write_flash. Output lines from the tool are parsed into device fields, log
 * entries and progress percentages.
 */
using IotPackages.Interfaces;
using IotPackages.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace IotPackages.Services
{
    internal class PackagesManager : IPackagesManager, IDisposable
    {
        private readonly ILogger<PackagesManager> logger;
        /// <summary>
        /// Holds only definitions whose constructor succeeded; this class owns them and disposes
        /// them before clearing the list.
        /// </summary>
        public List<FirmwareDefinition> Firmwares { get; } = new();



        public PackagesManager(ILogger<PackagesManager> logger)
        {
            this.logger = logger;


            // Loading runs in the constructor, so a missing folder just leaves the list empty.
            ReloadFirmwareList();
        }

        public void Dispose()
        {
            foreach (var fw in Firmwares)
            {
                fw.Dispose();
            }

            Firmwares.Clear();
        }



        public void Reload()
        {
            foreach (var fw in Firmwares)
            {
                fw.Dispose();
            }

            Firmwares.Clear();

            // The old definitions are disposed and removed before the folder is read again, so
            // each file appears once.
            ReloadFirmwareList();
        }


        void ReloadFirmwareList()
        {
            string folder = Path.GetFullPath("Data/Firmware");
            // A missing folder returns without the count log below.
            if (!Directory.Exists(folder)) return;

            // Only top-level *.zip files are read, in the order the file system returns them.
            foreach (var file in Directory.GetFiles(folder, "*.zip"))
            {
                // A file that fails to load is logged and skipped, and the other archives still
                // load.
                try
                {
                    var def = new FirmwareDefinition(file);
                    Firmwares.Add(def);
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to load firmware definition from file {Filename}", file);
                }
            }


            logger.LogInformation("Loaded {Count} firmware definitions.", Firmwares.Count);
        }


        /// <summary>
        /// Returns the SHA-256 of the whole file as 64 lowercase hex characters. BitConverter gives
        /// text like "AB-CD-…", which the dashes removal and lowercasing turn into "abcd…".
        /// </summary>
        string CalculateChecksum(string filename)
        {
            using var stream = File.OpenRead(filename);
            using var sha = SHA256.Create();
            var result = sha.ComputeHash(stream);
            return BitConverter.ToString(result).Replace("-", "").ToLowerInvariant();
        }
    }



    internal class PackageUploader
    {
        private readonly ILogger logger;
        public enum UploadStage
        {
            None,
            Preparing,
            UploadingBootloader,
            UploadingPartitionTable,
            UploadingBootApp0,
            UploadingApplication,
            UploadingStorage,
            Finalizing,
            Completed
        }




        public UploadStage CurrentStage { get; set; } = UploadStage.None;

        public FirmwareDefinition Firmware { get; private set; }



        /// <summary>
        /// Filled by GetDeviceInfo from the flash-id output lines.
        /// </summary>
        public UiDeviceInfo DeviceInfo { get; } = new UiDeviceInfo();


        public PackageUploader(ILogger logger, IServiceProvider services, FirmwareDefinition def)
        {
            this.logger = logger;
            this.Firmware = def;
            // Every status, log entry and percentage goes through this progress object. The five
            // items are added in a fixed order, and UploadFile later writes only those that are
            // Checked and IsAvailable.
            this.UploadProgress = services.GetRequiredService<IUiUploadProgress>();

            UploadProgress.Title = def.Definition.Title;
            UploadProgress.Version = def.Definition.Version;
            UploadProgress.ProgressPercentage = 0;
            UploadProgress.StagePercentage = 0;
            UploadProgress.StatusMessage = "Preparing to upload";
            UploadProgress.UploadItems.Add(new UiUploadItem("Bootloader", def.Definition.Bootloader));
            UploadProgress.UploadItems.Add(new UiUploadItem("Partition Table", def.Definition.Partitions));
            UploadProgress.UploadItems.Add(new UiUploadItem("Boot App0", def.Definition.BootApp0));
            UploadProgress.UploadItems.Add(new UiUploadItem("Application", def.Definition.Firmware));
            UploadProgress.UploadItems.Add(new UiUploadItem("Storage", def.Definition.Storage));
        }
        public IUiUploadProgress UploadProgress { get; }


        /// <summary>
        /// Sets the stage and status, reads device information, and returns false without writing
        /// anything if that step fails.
        /// </summary>
        public async Task<bool> Upload(string port, int speed)
        {
            CurrentStage = UploadStage.Preparing;
            ExternalToolsManagment.UpdateStage(UploadProgress, "Read device information", 0);


            if (!await GetDeviceInfo(port, speed)) return false;


            CurrentStage = UploadStage.UploadingBootloader;

            // The stage bar starts at 10, and each file the tool compresses adds 18 to it in
            // UploadFile.
            ExternalToolsManagment.UpdateStage(UploadProgress, "Uploading Bootloader", 10);

            return await UploadFile(port, speed);
        }

        async Task<bool> GetDeviceInfo(string port, int speed)
        {

            if (!await TryConnectToBootMode(port, speed))
            {
                ExternalToolsManagment.AddLogMessage(UploadProgress, UiLogEntry.LogLevel.Error, "Failed to connect to device in boot mode.");
                return false;
            }


            // --before no-reset is added only when ResetWhenFlushing is false. -a no-reset leaves
            // the chip without a reset after flash-id.
            string arguments = $"-p {port} {(UploadProgress.ResetWhenFlushing ? string.Empty : "--before no-reset")} -a no-reset flash-id";

            // Set by any line the callback receives flagged as an error, and combined with
            // ExecCmd's own result.
            bool errors = false;
            bool success = await ExternalToolsManagment.ExecCmd("py", "-m esptool " + arguments,
                (error, data) =>
                {
                    if (error)
                    {
                        errors = true;
                        ExternalToolsManagment.AddLogMessage(UploadProgress, UiLogEntry.LogLevel.Error, data);
                    }
                    else
                    {
                        if (data.StartsWith("Warning:"))
                        {
                            // The first 9 characters are dropped, which are "Warning:" plus the
                            // space after it, so "Warning: x" logs "x".
                            ExternalToolsManagment.AddLogMessage(UploadProgress, UiLogEntry.LogLevel.Warning, data.Substring(9));
                        }
                        else
                        {
                            // Empty lines and lines starting with "=" are ignored.
                            if (string.IsNullOrEmpty(data) || data.StartsWith("=")) return;
                            // Prefixes are tested in this order and the first match wins. For
                            // example, "Detected flash size: 4MB" sets FlashSize to "4MB", and
                            // unmatched lines are logged as info.
                            if (data.StartsWith("Chip"))
                            {
                                DeviceInfo.ChipModel = ExtractValue(data);
                            }
                            else if (data.StartsWith("Crystal frequency"))
                            {
                                DeviceInfo.CrystalFreq = ExtractValue(data);

                            }
                            else if (data.StartsWith("MAC"))
                            {
                                DeviceInfo.MacAddress = ExtractValue(data);
                            }
                            else if (data.StartsWith("Features"))
                            {
                                DeviceInfo.Features = ExtractValue(data);
                            }
                            else if (data.StartsWith("Manufacturer"))
                            {
                                DeviceInfo.Manufacturer = ExtractValue(data);
                            }
                            else if (data.StartsWith("Device"))
                            {
                                DeviceInfo.DeviceNumber = ExtractValue(data);
                            }
                            else if (data.StartsWith("Detected flash size"))
                            {
                                DeviceInfo.FlashSize = ExtractValue(data);
                            }
                            else ExternalToolsManagment.AddLogMessage(UploadProgress, UiLogEntry.LogLevel.Info, data);
                        }

                    }
                }, false);


            if (success && !errors)
            {
                ExternalToolsManagment.AddLogMessage(UploadProgress, UiLogEntry.LogLevel.Info, 
                    $"Device: {DeviceInfo.ChipModel}" + Environment.NewLine + 
                    $"    Cristal: {DeviceInfo.CrystalFreq}" + Environment.NewLine +
                    $"    Manufacturer: {DeviceInfo.Manufacturer}" + Environment.NewLine +
                    $"    FlashSize: {DeviceInfo.FlashSize}" + Environment.NewLine +
                    $"    Features: {DeviceInfo.Features}");
            }


            // Succeeds only if the tool succeeded and no error line was seen.
            return success && !errors;

        }




        /// <summary>
        /// Splits at the first colon only, so a value that contains colons stays whole: "Key: a:b"
        /// gives "a:b". A line with no colon gives an empty string.
        /// </summary>
        private string ExtractValue(string data)
        {
            string[] split = data.Split(':', 2);
            if (split.Count() == 2)
            {
                return split[1].Trim();
            }

            return string.Empty;
        }


        async Task<bool> UploadFile(string port, int speed)
        {


            // The order follows UploadItems, which is the order the constructor added the five
            // items.
            var files = UploadProgress.UploadItems.Where(r => r.Checked && r.IsAvailable).Select(r => r.Definition).ToList();

            if (files.Count == 0)
            {
                ExternalToolsManagment.AddLogMessage(UploadProgress, UiLogEntry.LogLevel.Error, "No files/partitions to upload!");
                return false;
            }
            // Each section is a hex offset plus a quoted file name; the X format gives uppercase
            // hex, so an offset of 65536 becomes 0x10000.
            string sections = string.Join(" ", files.Select(r => $"0x{r.Offest:X} \"{r.Filename}\""));


            // Chip type, flash mode, frequency and size are fixed here and do not use the
            // DeviceInfo read earlier.
            string arguments = $"--chip esp32 --port {port} --baud {speed} --before default_reset --after hard_reset write_flash -z --flash_mode dio --flash_freq 40m --flash_size 4MB {sections}";
            bool errors = false;
            bool success = await ExternalToolsManagment.ExecCmd("py", "-m esptool " + arguments, (error, data) =>
            {
                if (error)
                {
                    errors = true;
                    ExternalToolsManagment.AddLogMessage(UploadProgress, UiLogEntry.LogLevel.Error, data);
                }
                else
                {

                    if (string.IsNullOrEmpty(data)) return;

                    // Each "Compressed " line is treated as the next file in order. The head of
                    // files is removed, which the command line built above does not depend on, and
                    // the stage grows by 18; from 10 with five files it goes 28, 46, 64, 82, 100.
                    if (data.Contains("Compressed "))
                    {
                        var fw = files.FirstOrDefault();
                        if (fw != null)
                        {
                            files.RemoveAt(0);
                            ExternalToolsManagment.UpdateStage(UploadProgress, "Uploading " + Path.GetFileName(fw.Filename), UploadProgress.StagePercentage + 18);
                        }
                    }
                    else
                    {

                        // Matches a number with optional decimals before "%", so "(42 %)" gives
                        // 42. The value is clamped and written on the UI thread, and such lines
                        // are not logged.
                        var match = Regex.Match(data, @"(\d+(?:\.\d+)?)\s*%");

                        if (match.Success)
                        {
                            string percentText = match.Groups[1].Value;

                            if (double.TryParse(percentText,
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out double percentValue))
                            {
                                // Clamp 0–100
                                percentValue = Math.Min(100, Math.Max(0, percentValue));

                                // Update progress
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    UploadProgress.ProgressPercentage = (float)percentValue;
                                });
                                return;
                            }

                        }


                        // Any line without a percentage is logged as info.
                        ExternalToolsManagment.AddLogMessage(UploadProgress, UiLogEntry.LogLevel.Info, data);
                    }
                }

            }, false) && !errors;

            // The stage bar is set to 100 whether the upload succeeded or failed; only the message
            // differs.
            ExternalToolsManagment.UpdateStage(UploadProgress, success ? "Completed uploading partitions" : "Failed upload partitions", 100);

            return success;
        }




        /// <summary>
        /// Only checks that the port opens with these settings, DTR high and RTS low, then closes
        /// it without exchanging data. Any exception, such as a busy or missing port, gives false.
        /// Task.Run keeps Open off the caller's thread.
        /// </summary>
        private async Task<bool> TryConnectToBootMode(string port, int speed)
        {
            return await Task.Run(() =>
            {
                try
                {
                    SerialPort _serialPort = new SerialPort(port, speed, Parity.None, 8, StopBits.One);
                    _serialPort.NewLine = "\n";
                    _serialPort.DtrEnable = true;
                    _serialPort.Parity = Parity.None;
                    _serialPort.ReadBufferSize = 35 * 1024;
                    _serialPort.WriteBufferSize = 35 * 1024;
                    _serialPort.RtsEnable = false;

                    _serialPort.Open();

                    var ok = _serialPort.IsOpen;
                    _serialPort.Close();
                    _serialPort.Dispose();
                    return ok;
                }
                catch (Exception)
                {
                    return false;
                }

            });
        }



    }
}
