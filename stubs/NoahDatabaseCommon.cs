// Stand-in for the program's common database library (namespaces NoahDatabaseCommon and
// System.Data.DBAccess), which is not part of this repository. Only the members that the library
// calls are here, working on the SQL Server Compact stand-in in SqlServerCe.cs.
using System;
using System.Data.SqlServerCe;
using System.IO;
using System.Reflection;

namespace NoahDatabaseCommon
{
    public static class Utility
    {
        public static bool AllowUpgradeToSqlCeEngineVersion40 = true;

        /// <summary>
        /// Opens and closes the database, and tells the callback what it found. A SqlCeException
        /// from the open is passed on to the caller. The SQLite files behind the stand-in have
        /// one engine version, so there is nothing to upgrade.
        /// </summary>
        public static void EnsureSqlCeEngineVersion40(string connectionString, string logPrefix, Action<string> callback, bool allowUpgrade)
        {
            using (var connection = new SqlCeConnection(connectionString))
            {
                connection.Open();
                callback(logPrefix + "database " + SqlCeConnection.FileName(connectionString) + " opened, no upgrade needed");
            }
        }
    }

    public static class ResourceUtility
    {
        /// <summary>The text of the named resource of the assembly, or null when it has none.</summary>
        public static string GetFromResources(string name, Assembly assembly)
        {
            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                if (stream == null)
                    return null;
                using (var reader = new StreamReader(stream))
                    return reader.ReadToEnd();
            }
        }
    }
}

namespace System.Data.DBAccess
{
    /// <summary>Reads the current row's columns by name, with DBNull read as null or the default.</summary>
    public class SmartDataReader
    {
        private readonly SqlCeDataReader reader;

        public SmartDataReader(SqlCeDataReader reader)
        {
            this.reader = reader;
        }

        public bool Read()
        {
            return reader.Read();
        }

        public byte[] GetImage(string column)
        {
            return reader[column] as byte[];
        }

        public int GetInt32(string column)
        {
            object value = reader[column];
            return value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        public DateTime GetDateTime(string column)
        {
            object value = reader[column];
            return value == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(value);
        }

        public string GetString(string column)
        {
            return reader[column] as string;
        }
    }
}
