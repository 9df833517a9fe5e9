using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Peltara.Framework.QtPlayerIntegration
{
    public static class Paths
    {
        public static string MainPath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("GF_INSTALL_ROOT");
                if (string.IsNullOrWhiteSpace(p))
                {
                    p = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                        ? @"C:\GVClient"
                        : "/opt/peltara";
                }
                return p;
            }
        }

        public static string DataPath
        {
            get
            {
                var p = Environment.GetEnvironmentVariable("GF_DATA_ROOT");
                if (string.IsNullOrWhiteSpace(p))
                {
                    p = Path.Combine(MainPath, "data");
                }
                return p;
            }
        }

        public static string DbPath => Path.Combine(DataPath, "db");

        public static string LogPath => Path.Combine(DataPath, "logs");

        public static string ConfigPath => Environment.GetEnvironmentVariable("CONFIG_DIR");
    }
}
