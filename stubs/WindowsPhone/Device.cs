// Stands in for the phone itself: the device folder that holds its storage, and the place where
// what the phone shows outside the app (tiles, message boxes, the display) is printed.
using System;
using System.IO;

namespace WindowsPhone
{
    public static class Device
    {
        /// <summary>The device folder: D/ is the SD card, C/ the phone's storage.</summary>
        public static string Folder { get; set; }

        public static TextWriter Output { get; set; } = Console.Out;

        public static void Say(string line)
        {
            lock (Output) Output.WriteLine(line);
        }

        public static string AppFolder => Path.Combine(Folder, "C", "Data", "Users", "DefApps", "AppData", "OEMSDBackupRestore");

        /// <summary>DEVICE/D/Backups is D:\Backups, DEVICE/C/Data/x is C:\Data\x.</summary>
        public static string ToPhonePath(string fullPath)
        {
            string relative = Path.GetRelativePath(Folder, fullPath);
            string[] parts = relative.Split(Path.DirectorySeparatorChar);
            return parts[0] + ":\\" + string.Join("\\", parts, 1, parts.Length - 1);
        }

        /// <summary>D:\Backups, C:/Data/x or file:///C:/Data/x back to the device folder.</summary>
        public static string FromPhonePath(string phonePath)
        {
            if (phonePath.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                phonePath = Uri.UnescapeDataString(phonePath.Substring(5).TrimStart('/'));
            string[] parts = phonePath.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
            parts[0] = parts[0].TrimEnd(':');
            return Path.Combine(Folder, Path.Combine(parts));
        }
    }
}
