/*
 * Resolves the install, data, database, log and config directories from environment variables,
 * using built-in defaults where they are unset. Every property re-reads the environment on each
 * access, so later changes to the variables take effect.
 */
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
                var mainPath = Environment.GetEnvironmentVariable("GF_INSTALL_ROOT");
                // Whitespace-only values count as unset, so the install root falls back to an
                // OS-specific default.
                if (string.IsNullOrWhiteSpace(mainPath))
                {
                    mainPath = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                        ? @"C:\GVClient"
                        : "/opt/peltara";
                }
                return mainPath;
            }
        }

        public static string DataPath
        {
            get
            {
                var dataPath = Environment.GetEnvironmentVariable("GF_DATA_ROOT");
                if (string.IsNullOrWhiteSpace(dataPath))
                {
                    // The data root follows MainPath, for example "/opt/peltara" gives
                    // "/opt/peltara/data".
                    dataPath = Path.Combine(MainPath, "data");
                }
                return dataPath;
            }
        }

        public static string DbPath => Path.Combine(DataPath, "db");

        public static string LogPath => Path.Combine(DataPath, "logs");

        /// <summary>
        /// Unlike the other paths, this has no fallback and is null when CONFIG_DIR is unset.
        /// </summary>
        public static string ConfigPath => Environment.GetEnvironmentVariable("CONFIG_DIR");
    }
}
