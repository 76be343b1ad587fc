/*
 * Turns a file name into a full path, either in a per-user local data folder named after the
 * running process or in the folder of the executing assembly.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Services.Common;
public static class CommonExtensions
{
	public static string ToDataFolder(this string filename)
	{
		var path = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ag", Process.GetCurrentProcess().ProcessName, "Data");

		// The folder is created on first use, so callers can write the file without checking for
		// it.
		if (!Directory.Exists(path)) Directory.CreateDirectory(path);

		return Path.Combine(path, filename);
	}

	public static string ToAppFolder(this string filename)
	{
		var path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!;

		path = Path.Combine(path, filename);

		return path;
	}
}
