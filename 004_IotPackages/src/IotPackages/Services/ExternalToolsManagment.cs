/*
 * Runs command-line tools as child processes and streams their output into an IUiUploadProgress
 * log and stage display. CheckTools only verifies Python and esptool. TryInstallTools installs
 * what is missing in the order Python, pip, esptool, then calls CheckTools as its final answer.
 * Every step's result is an ExecCmd outcome: exit code 0 and, through the progress overload, no
 * stderr lines. UI state is changed through Application.Current.Dispatcher, so a running WPF
 * application is required.
 */
using IotPackages.Interfaces;
using IotPackages.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace IotPackages.Services
{
    public static class ExternalToolsManagment
    {
        /// <summary>
        /// Executable name used for every Python, pip and esptool call, found through the PATH that
        /// ExecCmd builds.
        /// </summary>
        public const string PYTHON_NAME = "py";

        /// <summary>
        /// Verify that Python and esptool are available. Only report findings.
        /// </summary>
        public static async Task<bool> CheckTools(this IUiUploadProgress progress)
        {
            // Stage percentages 40, 80 and 100 describe progress within this check only; each
            // UpdateStage call resets the inner progress to zero.
            UpdateStage(progress, "Verify python", 40);
            if (!await CheckPython(progress))
            {
                AddLogMessage(progress, UiLogEntry.LogLevel.Error, "Python execution returned errors. Ensure Python is installed and on PATH.");
                return false;
            }

            UpdateStage(progress, "Checking esptool module", 80);
            if (!await CheckEspTool(progress))
            {
                AddLogMessage(progress, UiLogEntry.LogLevel.Error, "esptool module not available. Install with: python -m pip install esptool");
                return false;
            }

            UpdateStage(progress, "Environment ready", 100);
            AddLogMessage(progress, UiLogEntry.LogLevel.Info, "Python and esptool are available.");
            return true;
        }

        public static async Task<bool> TryInstallTools(this IUiUploadProgress progress)
        {
            UpdateStage(progress, "Check and update Python", 10);
            if (!await CheckPython(progress))
            {
                UpdateStage(progress, "Installing python", 15);
                // Chocolatey is tried first; the bundled installer runs only when that attempt
                // reports failure.
                var installed = await InstallPythonChoco(progress);

                if (!installed)
                    installed = await InstallPythonDefault(progress);

                if (installed)
                {
                    AddLogMessage(progress, UiLogEntry.LogLevel.Info, "Python installed");
                }
            }
            // Python is checked again even after a reported install, because the installer's exit
            // code alone is not taken as proof that the launcher now runs.
            if (!await CheckPython(progress))
            {
                AddLogMessage(progress, UiLogEntry.LogLevel.Error, "Python execution returned errors. Ensure Python is installed and on PATH.");
                return false;
            }

            UpdateStage(progress, "Ensure PIP", 30);
            // pip must be working before esptool can be installed, so a pip failure ends the whole
            // sequence.
            if (!await EnsurePip(progress))
            {
                AddLogMessage(progress, UiLogEntry.LogLevel.Error, "PIP not available, unable to proceed adding esptool module");
                return false;
            }

            UpdateStage(progress, "Ensure ESP Tool", 60);
            if (!await CheckEspTool(progress))
            {
                UpdateStage(progress, "Installing ESP Tool", 70);
                // A per-user install, so this step runs without elevation and its output is
                // captured into the log.
                if (!await ExecCmd(progress, PYTHON_NAME, "-m pip install --user --upgrade esptool"))
                {
                    AddLogMessage(progress, UiLogEntry.LogLevel.Error, "Failed install ESP Tool");
                    return false;
                }
            }

            // The closing CheckTools moves the stage display back to 40, 80 and 100 and decides
            // the final result.
            return await CheckTools(progress);
        }

        public static async Task<bool> CheckPython(IUiUploadProgress progress)
             => await ExecCmd(progress, PYTHON_NAME, "--version");

        public static async Task<bool> CheckEspTool(IUiUploadProgress progress)
            => await ExecCmd(progress, PYTHON_NAME, "-m esptool version");

        public static async Task<bool> InstallPythonChoco(IUiUploadProgress progress)
        {
            // Runs elevated, so no output is captured and success rests on the exit code alone; if
            // elevation is refused, Process.Start throws and ExecCmd returns false.
            var installed = await ExecCmd(progress, "choco",
                "install python -y --installarguments=\"'/quiet InstallAllUsers=1 PrependPath=1 Include_pip=1'\"",
                asAdmin: true);
            if (!installed)
            {
                progress.Logger.LogError("Failed installing python via choco");
            }
            return installed;
        }

        public static async Task<bool> InstallPythonDefault(IUiUploadProgress progress)
        {
            // The relative path is resolved against the current working directory, not the
            // executable's folder.
            string pyPath = Path.GetFullPath(@"Data\Firmware Defaults\python-3.14.2-amd64.exe");

            var installed = await ExecCmd(progress, pyPath,
                "/quiet InstallAllUsers=1 PrependPath=1 Include_pip=1",
                asAdmin: true);
            if (!installed)
            {
                progress.Logger.LogError("Failed installing python via default installer");
            }
            return installed;
        }

        /// <summary>
        /// Returns true only when the process exits with code 0. Any exception while starting or
        /// waiting yields false. The output callback receives (isError, line).
        /// </summary>
        public static async Task<bool> ExecCmd(string filename, string arg,
            Action<bool, string> output, bool asAdmin = false)
        {
            int exitCode = 0;
            try
            {
                using var process = new Process();

                process.StartInfo.FileName = filename;
                process.StartInfo.Arguments = arg;

                if (asAdmin)
                {
                    // Shell execution cannot redirect streams, so elevated runs never call the
                    // output callback.
                    process.StartInfo.Verb = "runas"; // request admin
                    process.StartInfo.UseShellExecute = true;  // must be true for "runas"
                    process.StartInfo.CreateNoWindow = false;
                }
                else
                {
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.CreateNoWindow = true;

                    // PATH is rebuilt from the registry instead of inherited, so tools installed
                    // earlier in this session are found without a restart. For example, a machine
                    // value "A" and a user value "B" give "A;B".
                    var path = GetEnvPath();
                    process.StartInfo.EnvironmentVariables["PATH"] = path;
                    process.StartInfo.Environment["PATH"] = path;
                }

                // Each line is marshalled synchronously to the UI thread; null or empty lines,
                // including the end-of-stream signal, are dropped.
                process.OutputDataReceived += (sender, e) =>
                 Application.Current.Dispatcher.Invoke(() =>
                 {
                     if (!string.IsNullOrEmpty(e.Data)) output(false, e.Data);
                 });

                process.ErrorDataReceived += (sender, e) =>
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (!string.IsNullOrEmpty(e.Data)) output(true, e.Data);
                    });

                process.Start();

                // Asynchronous reading is only valid when streams are redirected, which is the
                // non-elevated case.
                if (!asAdmin)
                {
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }

                await process.WaitForExitAsync();
                exitCode = process.ExitCode;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                return false;
            }
            return exitCode == 0;
        }
        public static async Task<bool> ExecCmd(this IUiUploadProgress progress, string filename, string arg, bool asAdmin = false)
        {
            // Set by any stderr line, so a tool that writes to stderr yet exits with 0 still
            // counts as a failure.
            bool errors = false;
            var success = await ExecCmd(filename, arg, (error, data) =>
            {
                if (error)
                {
                    progress.AddLogMessage(UiLogEntry.LogLevel.Error, data);
                    errors = true;
                }
                else
                {
                    progress.AddLogMessage(UiLogEntry.LogLevel.Info, data);
                }
            }, asAdmin) && !errors;
            return success;
        }

        /// <summary>
        /// proc is the stage's overall percentage, while ProgressPercentage is cleared for the new
        /// stage.
        /// </summary>
        public static void UpdateStage(this IUiUploadProgress progress, string stageText, float proc)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                progress.StagePercentage = proc;
                progress.ProgressPercentage = 0;
                progress.StatusMessage = stageText;
            });
            progress.Logger.LogDebug($"Stage: {stageText} ({proc}%)");
        }

        public static void AddLogMessage(this IUiUploadProgress progress, UiLogEntry.LogLevel type, string message)
        {
            var logMessage = new UiLogEntry()
            {
                Timestamp = DateTime.Now,
                Level = type,
                Message = message
            };
            // Newest entries are inserted at index 0, so the list shows the latest message first.
            Application.Current.Dispatcher.Invoke(() => progress.LogMessages.Insert(0, logMessage));
            progress.Logger.LogDebug($"{type}: {message}");
        }

        /// <summary>
        /// Concatenates the machine-wide and per-user Path values; a missing key or value
        /// contributes an empty string.
        /// </summary>
        private static string GetEnvPath()
        {
            string machinePath = "";
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment"))
            {
                machinePath = key?.GetValue("Path") as string ?? "";
            }

            string userPath = "";
            using (var key = Registry.CurrentUser.OpenSubKey(@"Environment"))
            {
                userPath = key?.GetValue("Path") as string ?? "";
            }

            return string.Join(";", machinePath, userPath);
        }

        /// <summary>
        /// Checks pip, tries ensurepip only if the check fails, then checks again; it returns true
        /// at once when pip already works.
        /// </summary>
        private static async Task<bool> EnsurePip(IUiUploadProgress progress)
        {
            if (!await ExecCmd(progress, PYTHON_NAME, "-m pip --version", false))
            {
                progress.AddLogMessage(UiLogEntry.LogLevel.Warning, "pip not found. Attempting to install...");

                var installed = await ExecCmd(progress, PYTHON_NAME, "-m ensurepip --upgrade", false);
                if (!installed)
                {
                    progress.AddLogMessage(UiLogEntry.LogLevel.Error, "Failed installing pip");
                    return false;
                }

                // ensurepip can exit with 0 without leaving a usable pip, so pip is confirmed
                // separately.
                if (!await ExecCmd(progress, PYTHON_NAME, "-m pip --version", false))
                {
                    progress.AddLogMessage(UiLogEntry.LogLevel.Error, "Failed verify pip");
                    return false;
                }

                progress.AddLogMessage(UiLogEntry.LogLevel.Info, "PIP installed!");
            }

            return true;
        }
    }
}
