using System;
using System.IO;

namespace 光泽度Pro.Core.Services
{
    internal static class DeviceLogPaths
    {
        public static string GetLogFilePath(string fileName)
        {
            var documentsDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "光泽度Pro",
                "Logs");

            Directory.CreateDirectory(documentsDir);
            return Path.Combine(documentsDir, fileName);
        }
    }
}
