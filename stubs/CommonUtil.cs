// Stand-in for the program's utility libraries (namespaces CoreUtil, CommonUtil,
// PRIVEVEX.Noah.CommonUtil and CoreHelper), which are not part of this repository. Only the members
// that the library calls are here. The Windows access rights that the real library gives new files
// and folders are not set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using log4net;

namespace CoreUtil
{
    /// <summary>
    /// The server program's settings: the folder of the configuration store, and flags that are
    /// kept in ServerSettings.txt in that folder, one "Name=Value" a line, so a restart keeps them.
    /// </summary>
    public class ServerSettings
    {
        public static readonly ServerSettings Instance = new ServerSettings();

        private readonly string settingsFile;

        private ServerSettings()
        {
            StgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRIVEVEX", "Noah", "Database");
            settingsFile = Path.Combine(StgPath, "ServerSettings.txt");
        }

        public string StgPath { get; private set; }

        public string GetNoahDatabaseFolder()
        {
            return StgPath;
        }

        public bool CfgDatabaseMigrated
        {
            get { return Get("CfgDatabaseMigrated"); }
            set { Set("CfgDatabaseMigrated", value); }
        }

        public bool TotalTimeSet
        {
            get { return Get("TotalTimeSet"); }
            set { Set("TotalTimeSet", value); }
        }

        public bool TotalTimeSetSecondary
        {
            get { return Get("TotalTimeSetSecondary"); }
            set { Set("TotalTimeSetSecondary", value); }
        }

        private List<string> ReadLines()
        {
            return File.Exists(settingsFile) ? new List<string>(File.ReadAllLines(settingsFile)) : new List<string>();
        }

        private bool Get(string name)
        {
            lock (this)
                return ReadLines().Contains(name + "=" + true);
        }

        private void Set(string name, bool value)
        {
            lock (this)
            {
                List<string> lines = ReadLines();
                lines.RemoveAll(line => line.StartsWith(name + "="));
                lines.Add(name + "=" + value);
                Directory.CreateDirectory(StgPath);
                File.WriteAllLines(settingsFile, lines);
            }
        }
    }
}

namespace CommonUtil
{
    public static class XmlHelper
    {
        /// <summary>A document whose last child is the root element of that name.</summary>
        public static XmlDocument CreateXmlDocument(string rootName)
        {
            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement(rootName));
            return doc;
        }

        /// <summary>Adds one &lt;nodeName attributeName="value"/&gt; to parent for each value.</summary>
        public static void CreateChildNodes(XmlNode parent, string nodeName, string attributeName, string[] values)
        {
            foreach (string value in values)
            {
                XmlElement child = parent.OwnerDocument.CreateElement(nodeName);
                child.SetAttribute(attributeName, value);
                parent.AppendChild(child);
            }
        }

        /// <summary>Sets the attribute on the nodeName element that has it.</summary>
        public static void Update(XmlDocument doc, string nodeName, string attributeName, string value)
        {
            foreach (XmlElement node in doc.GetElementsByTagName(nodeName))
            {
                if (node.HasAttribute(attributeName))
                    node.SetAttribute(attributeName, value);
            }
        }
    }
}

namespace PRIVEVEX.Noah.CommonUtil
{
    public static class Util
    {
        /// <summary>Creates the file, empty, and its folder.</summary>
        public static void CreateFileAccessSysAdm(string path)
        {
            CreateDirectoryAccessSysAdm(path);
            File.Create(path).Dispose();
        }

        /// <summary>Creates the folder of the file.</summary>
        public static void CreateDirectoryAccessSysAdm(string filePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        }

        public static string ArrayToCommaSepString(byte[] bytes)
        {
            return string.Join(",", bytes);
        }

        /// <summary>A temporary folder shared by all users, created when missing.</summary>
        public static string GetTempPathAllUsers()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRIVEVEX", "Noah", "Temp");
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// The real library returns a hidden part of the old database's connection string here.
        /// Its value is not known, so this stand-in returns an empty string.
        /// </summary>
        public static string GetTotalTime()
        {
            return string.Empty;
        }
    }
}

namespace CoreHelper
{
    public static class Utils
    {
        /// <summary>The JSON file of the configuration store, in ServerSettings' StgPath.</summary>
        public static string ConfigurationFilePath
        {
            get { return Path.Combine(CoreUtil.ServerSettings.Instance.StgPath, "NoahCfgDatabase.json"); }
        }

        public static class l
        {
            public static readonly ILog log = LogManager.GetLogger(typeof(Utils));
        }
    }
}
