// Shared by the local cloud-drive replacements: where the one local account keeps its files, its e-mail and its space.
using System;
using System.IO;
using System.Linq;

namespace Drives
{
    internal static class LocalAccount
    {
        /// <summary>TELBENO_DRIVE_ROOT, else TelbenoDrive in the user's home (or the temp folder); each service has its own folder in it.</summary>
        public static string Root(string service)
        {
            var root = Environment.GetEnvironmentVariable("TELBENO_DRIVE_ROOT");
            if (string.IsNullOrEmpty(root))
            {
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                root = Path.Combine(string.IsNullOrEmpty(home) ? Path.GetTempPath() : home, "TelbenoDrive");
            }
            return Directory.CreateDirectory(Path.Combine(root, service)).FullName;
        }

        /// <summary>TELBENO_DRIVE_EMAIL, else the user's name at localhost.</summary>
        public static string Email
        {
            get
            {
                var email = Environment.GetEnvironmentVariable("TELBENO_DRIVE_EMAIL");
                return string.IsNullOrEmpty(email) ? Environment.UserName + "@localhost" : email;
            }
        }

        public static long Used(string root) => new DirectoryInfo(root).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);

        /// <summary>TELBENO_DRIVE_QUOTA bytes, else what is used plus the free space of the disk holding the folder.</summary>
        public static long Allocated(string root)
        {
            if (long.TryParse(Environment.GetEnvironmentVariable("TELBENO_DRIVE_QUOTA"), out var quota)) return quota;
            return Used(root) + new DriveInfo(root).AvailableFreeSpace;
        }

        /// <summary>True when the account has room for so many more bytes.</summary>
        public static bool HasRoom(string root, long bytes) => Used(root) + bytes <= Allocated(root);
    }
}
