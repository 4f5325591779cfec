/*
 * Builds a log file path inside a Logs subfolder of the user's Documents folder, creating the
 * folder on every call if it is missing.
 */
using System;
using System.IO;

namespace 光泽度Pro.Core.Services
{
    internal static class DeviceLogPaths
    {
        public static string GetLogFilePath(string fileName)
        {
            var logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "光泽度Pro",
                "Logs");

            Directory.CreateDirectory(logDirectory);
            return Path.Combine(logDirectory, fileName);
        }
    }
}
