// Stand-in for the program's shared system library (namespace NoahSystemCS_SharedLib), which is
// not part of this repository. SystemUpdateHelper keeps each system update file it is given as the
// next version, in a folder of its own; this stand-in knows no versions shipped with the program,
// so every stored version counts as an external one.
using System;
using System.IO;
using System.Linq;

namespace NoahSystemCS_SharedLib
{
    public class SystemUpdateHelperVersion
    {
        public bool IsExternalVersion { get; set; }
        public int Version { get; set; }
    }

    public class SystemUpdateHelper
    {
        public static readonly SystemUpdateHelper Instance = new SystemUpdateHelper();

        private readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRIVEVEX", "Noah", "SystemUpdate", "Versions");

        private string FileOf(int version)
        {
            return Path.Combine(folder, version + ".zip");
        }

        /// <summary>The highest stored version, 0 when none is stored.</summary>
        public int GetCurrentMaxVersion()
        {
            if (!Directory.Exists(folder))
                return 0;
            return Directory.GetFiles(folder, "*.zip")
                .Select(file => int.Parse(Path.GetFileNameWithoutExtension(file)))
                .DefaultIfEmpty(0).Max();
        }

        public void GetCurrentMaxVersion(out bool isExternal, out int version)
        {
            version = GetCurrentMaxVersion();
            isExternal = version > 0;
        }

        public void PutSystemUpdateFile(byte[] file)
        {
            lock (this)
            {
                Directory.CreateDirectory(folder);
                File.WriteAllBytes(FileOf(GetCurrentMaxVersion() + 1), file);
            }
        }

        public byte[] GetSystemUpdateFile(int version)
        {
            return File.ReadAllBytes(FileOf(version));
        }
    }
}
