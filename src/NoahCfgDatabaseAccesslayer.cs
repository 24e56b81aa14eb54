/*
 * Keeps one SQL Server Compact configuration file behind INoahCfgAccesslayer and serves it through
 * a single shared connection, with every data method locking on the instance. The constructor
 * builds a plain and an extended connection string, creates the file from an embedded script if it
 * is missing, checks the engine version, opens the connection and upgrades the schema step by step
 * to version 402. Two stores live in the file: CfgValues rows keyed by a scope string, and
 * ConfigTable rows keyed by a data type and two integer keys, where a key of 0 acts as a fallback
 * on reads. ServerSettings.Instance.TotalTimeSetSecondary picks which connection string is used,
 * and open failures with native error 25028 flip that flag and retry with the other string. Backup
 * copies, checks and zips the file on a background thread, and restore unzips, checks, overwrites
 * the live file and reopens it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.DBAccess;
using System.Data.SqlServerCe;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using NoahCfgDatabaseInterface.Properties;

using CommonUtil;
using CoreUtil;
using ICSharpCode.SharpZipLib.Zip;

using log4net;

using NoahDatabaseCommon;
using NoahDataInterfaces.Log;
using Util = PRIVEVEX.Noah.CommonUtil.Util;

namespace NoahCfgDatabaseInterface
{
    internal class NoahCfgDatabaseAccesslayer : IDisposable, INoahCfgAccesslayer
    {
        #region Public fields

        /// <summary>
        /// The one connection that every query method runs on. ConnectToDatabase,
        /// SetTotalTimeSecondaryAsync and MakeSqlConnection callers replace it with a new object
        /// rather than reopening it, so a reference taken earlier can end up pointing at a closed
        /// connection.
        /// </summary>
        public SqlCeConnection sqlCeConnection;

        #endregion

        #region Private fields

        /// <summary>
        /// Full path of the database file: the folder from ServerSettings joined to the value of
        /// Settings.Default.NOAHCfgDatabaseConnectionString, which this class uses as a file name
        /// in every path it builds.
        /// </summary>
        private string DatabaseName;
        /// <summary>
        /// The extended string, UConnectionString followed by a space and the value from
        /// Util.GetTotalTime. It is used whenever TotalTimeSetSecondary is true.
        /// </summary>
        private string ConnectionString;
        /// <summary>
        /// The plain string holding only Data Source, Max Buffer Size and Max Database Size. It is
        /// used when TotalTimeSetSecondary is false, and CreateDatabase always uses it to make a
        /// new file.
        /// </summary>
        private string UConnectionString;

        /// <summary>
        /// These two limits go into every connection string this class builds, including the
        /// temporary ones in IsValidSqlDatabase and DbRestore, so a copied or restored file is
        /// opened with the same settings as the live one.
        /// </summary>
        private readonly int MaxBufferSize = 512;
        private readonly int MaxDatabaseSize = 4090;
        /// <summary>
        /// Set to true just before the compaction in SetTotalTimeSecondaryAsync and back to false
        /// when that method ends; IsTimeRunningSecondary reports it.
        /// </summary>
        private bool IsTimeRunningP = false;


        //Track whether Dispose has been called.
        private bool disposed;

        // Backup Section
        private string _destPathFileName;
        /// <summary>
        /// CreateBackUp sets this and _destPathFileName, and ZipBackupFile reads both later on its
        /// own thread. These fields are the only way the two methods pass the paths to each other.
        /// </summary>
        private string _tempPathFileName;
        #endregion

        #region Constructors etc.

        /// <summary>
        /// internal constuctor
        /// </summary>
        internal NoahCfgDatabaseAccesslayer()
        {
            // Builds the file path first because both connection strings embed it. With folder X
            // and file name cfg.sdf, DatabaseName becomes X\cfg.sdf.
            DatabaseName = ServerSettings.Instance.GetNoahDatabaseFolder() + "\\" +
                           Settings.Default.NOAHCfgDatabaseConnectionString;
            // Continuing the example, UConnectionString becomes Data Source='X\cfg.sdf';Max Buffer
            // Size = 512; Max Database Size = 4090;
            UConnectionString = string.Format("Data Source='{0}'", DatabaseName);
            UConnectionString += string.Format(";Max Buffer Size = {0}; Max Database Size = {1};", MaxBufferSize,
                                               MaxDatabaseSize);
            // ConnectionString is always a different text from UConnectionString because it adds
            // at least a space. DbRestore relies on this when it compares the current string
            // against each of the two.
            ConnectionString = UConnectionString + " " + PRIVEVEX.Noah.CommonUtil.Util.GetTotalTime();

            // A difference between the two settings is only logged; it changes nothing here.
            if (ServerSettings.Instance.TotalTimeSet != ServerSettings.Instance.TotalTimeSetSecondary)
            {
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer: Alert! There is a time difference.");
            }

            // Runs before any connection exists, so a missing file is created with the plain
            // string and the flag is forced to false. A failure is logged and rethrown, so the
            // object is not constructed.
            try
            {
                CreateDatabase();
            }
            catch (Exception ex)
            {
                NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer (1): Exception caught: {0}", ex);
                throw;
            }
            if (NoahLogContext.log.IsInfoEnabled)
            {
                NoahLogContext.log.InfoFormat("NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer: Using SQL Server Compact Database {0}",  DatabaseName);
            }
            if (NoahLogContext.log.IsDebugEnabled)
            {
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer: ConnectString {0}",UConnectionString);
            }
            
            try
            {
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer: Calling EnsureSqlCeEngineVersion40. AllowUpgradeToSqlCeEngineVersion40 ={0}", Utility.AllowUpgradeToSqlCeEngineVersion40);
                // The engine check uses the string that matches the current flag, so a file made
                // for the extended string is not opened with the plain one.
                if (!ServerSettings.Instance.TotalTimeSetSecondary)
                {
                    Utility.EnsureSqlCeEngineVersion40( this.UConnectionString, "NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer: UnProtected ", EnsureSqlCeEngineVersion40Callback, true);
                }
                else
                {
                    Utility.EnsureSqlCeEngineVersion40(this.ConnectionString, "NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer: Protected ", EnsureSqlCeEngineVersion40Callback, true);
                }
            }
            catch (SqlCeException ex)
            {
                NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer: Failed in Utility.EnsureSqlCeEngineVersion40. Exception caught: {0} {1}", ex, ex.NativeError);
                // On native error 25028 the flag is flipped once and the check is repeated with
                // the other string. An exception from this retry is thrown inside a catch block,
                // so the sibling catch below does not handle it and it leaves the constructor.
                // Other SqlCeException codes are only logged, and construction goes on.
                if (ex.NativeError == 25028)
                {
                    ServerSettings.Instance.TotalTimeSetSecondary = !ServerSettings.Instance.TotalTimeSetSecondary;
                    NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer: Flip setting {0}", ServerSettings.Instance.TotalTimeSetSecondary);
                    if (!ServerSettings.Instance.TotalTimeSetSecondary)
                    {
                        Utility.EnsureSqlCeEngineVersion40( this.UConnectionString, "NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer: UnProtected ", EnsureSqlCeEngineVersion40Callback, true);
                    }
                    else
                    {
                        Utility.EnsureSqlCeEngineVersion40(this.ConnectionString, "NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer: Protected ", EnsureSqlCeEngineVersion40Callback, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any non-SqlCeException from the engine check is only logged, and construction
                // goes on.
                NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer: Failed in Utility.EnsureSqlCeEngineVersion40. Exception caught: {0}", ex);
            }

            
            // MakeSqlConnection reads the flag after any flip above, so the shared connection gets
            // whichever string the engine check last tried.
            sqlCeConnection = MakeSqlConnection();
            try
            {
                // The connection must be open before DatabaseUpdaterCheck, because the upgrade
                // statements run on it. Errors here are logged only, so a constructed object can
                // still hold a closed connection.
                ConnectToDatabase();
                DatabaseUpdaterCheck();
            }
            catch (Exception ex)
            {
                NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.NoahCfgDatabaseAccesslayer (2): Exception caught: {0}", ex);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// When called from Dispose(), this closes and releases the shared connection and clears
        /// the field. When called from the finalizer it leaves the connection alone. The disposed
        /// flag is set on both paths, so later calls skip the release.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.Dispose:");

            if (!this.disposed)
            {
                if (disposing)
                {
                    if (sqlCeConnection != null)
                    {
                        sqlCeConnection.Close();
                        sqlCeConnection.Dispose();
                        sqlCeConnection = null;

                    }
                }
            }
            disposed = true;
        }

        /// <summary>
        /// Finalizer path: passes false so that no managed object is touched during finalization.
        /// </summary>
        ~NoahCfgDatabaseAccesslayer()
        {
            Dispose(false);
        }
        #endregion
        /// <summary>
        /// Repair the Config database 
        /// </summary>
        private bool RunRepair()
        {
            // Takes a fresh connection only to get the string that matches the current flag, then
            // runs Repair with RecoverCorruptedRows and Verify through SqlCeEngine. It returns
            // true only if Verify passes; a failed verify or any exception returns false, which
            // ConnectToDatabase then turns into a rethrow.
            try
            {
                SqlCeConnection connection = MakeSqlConnection();
                using (SqlCeEngine sqlCeEngine = new SqlCeEngine(connection.ConnectionString))
                {
                    NoahLogContext.log.InfoFormat("NoahCfgDatabaseAccesslayer.ConnectToDatabase:Your SQL Compact Database for Cfg {0} is corrupted Noah will try to repair ",DatabaseName);
                    sqlCeEngine.Repair(connection.ConnectionString, RepairOption.RecoverCorruptedRows);
                    if (!sqlCeEngine.Verify())
                        NoahLogContext.log.InfoFormat("NoahCfgDatabaseAccesslayer.ConnectToDatabase: Noah was not able to repair your SQL Compact Database for Cfg");
                    else
                    {
                        NoahLogContext.log.InfoFormat("NoahCfgDatabaseAccesslayer.ConnectToDatabase: Noah has successfully repaired your SQL Compact Database: {0}", DatabaseName);
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.ConnectToDatabase: Exception caught (1): {0}", ex);
            }
            return false;
        }

        /// <summary>
        /// If name and path exists, but is NOT a valid SQL database (for instance will be
        /// created when first calling ConnectToDatabase
        /// </summary>
        private void ConnectToDatabase()
        {
            try
            {
                // This is the one place that turns an open failure into a retry or a repair.
                // Native error 25028 flips the flag and reopens with the other string. Any other
                // SqlCeException tries RunRepair and, on success, calls this method again; if the
                // repair fails, the exception is passed on.
                sqlCeConnection.Open();
                if (NoahLogContext.log.IsDebugEnabled)
                {
                    NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.ConnectToDatabase: Connection State: {0}", sqlCeConnection.State);
                }
            }
            catch (SqlCeException sqlEx)
            {
                // This branch opens once more with the flipped string. If that second open fails,
                // the new exception leaves the catch block and is not handled by the general catch
                // below.
                if (sqlEx.NativeError == 25028)
                {
                    ServerSettings.Instance.TotalTimeSetSecondary = !ServerSettings.Instance.TotalTimeSetSecondary;
                    NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.ConnectToDatabase: Flip setting {0}", ServerSettings.Instance.TotalTimeSetSecondary);
                    sqlCeConnection = MakeSqlConnection();
                    sqlCeConnection.Open();
                }
                else if (RunRepair())
                {
                    // After a successful repair the method calls itself on the same connection
                    // object. That pass can again flip the flag, repair or throw.
                    ConnectToDatabase();
                }
                else
                    throw;
            }
            catch (Exception ex)
            {
                // Anything that is not a SqlCeException is logged and passed to the caller
                // unchanged.
                NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.ConnectToDatabase: Exception caught (2): {0}", ex);
                throw;
            }

        }


        /// <summary>
        /// Used to verify 4.0 engine 
        /// </summary>
        /// <param name="str"></param>
        internal void EnsureSqlCeEngineVersion40Callback(string str)
        {

            // Passed to Utility.EnsureSqlCeEngineVersion40 as its message sink. It writes the
            // message only when info logging is enabled and does nothing else.
            if (NoahLogContext.log.IsInfoEnabled)
            {
                NoahLogContext.log.InfoFormat("NoahCfgDatabaseAccesslayer.EnsureSqlCeEngineVersion40Callback: " + str);
            }

        }

        private void DisConnectDatabase()
        {
        }
        //=======================================================================
        #region Config Database
        public void DatabaseUpdaterCheck()
        {
            // Upgrade steps are chained, and each one runs only if the version matches what the
            // step before left. Traces: version 0 (no Version table) goes through 400, 401 and
            // 402; 401 runs only the 402 step; 402 or higher runs nothing. The first exception
            // stops the chain and is only logged, so the version stays at the last completed step
            // and the next call tries again from there.
            try
            {
               int verno = GetVersionNo();
               // GetVersionNo returns 0 when the Version table is missing or cannot be read, which
               // sends a new or older file through the 400 step.
               if (verno < 400)
                {
                    UpdateDatabaseToVersion400();
                    // The 400 step inserts the 400 row itself, so the local value is set here
                    // without calling UpdateVersionNo.
                    verno = 400;
                }
                //// case update to later database
                if (verno == 400)
                {
                    UpdateDatabaseToVersion401();
                    // The version is written only after the schema step succeeds. If step 401
                    // throws, the stored version stays 400 and the step is tried again on the next
                    // check.
                    UpdateVersionNo(401);
                    // Reads the version back from the table instead of assuming 401, so the next
                    // comparison uses whatever was actually stored.
                    verno = GetVersionNo();
                }

                if (verno == 401)
                {
                    UpdateDatabaseToVersion402();
                    UpdateVersionNo(402);
                    verno = GetVersionNo();

                }
              }
            catch (Exception ex)
            {
                NoahLogContext.log.Error(ex);
            }
        }
                /// <summary>
        /// use internall to change old database
        /// </summary>
         void UpdateDatabaseToVersion400()
         {
             NoahLogContext.log.Info("Update Config Database To Version 400()");
             lock (this)
             {
                 try
                 {
                     // Creates the Version table and its single row with version 400. If the table
                     // already exists, CREATE TABLE throws, the exception is rethrown, and
                     // DatabaseUpdaterCheck logs it and stops the chain.
                     string[] queryList ={
                                             "CREATE TABLE [Version] ([Version] [int] NOT NULL ,[Description_] [nvarchar] (64))",
                                             "INSERT INTO [Version] ([Version], Description_) VALUES (400, 'NoahDatabaseCodeCompact')"
                                         };
                     foreach (string query in queryList)
                     {
                         using (SqlCeCommand cmd = new SqlCeCommand(query, sqlCeConnection))
                         {
                             cmd.ExecuteNonQuery();
                         }
                     }
                 }
                         
                 catch (Exception ex)
                 {
                     NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.UpdateDatabaseToVersion400: " + ex);
                     throw;
                 }
             }
         }
        /// <summary>
        /// use internall to change old database
        /// </summary>
         void UpdateDatabaseToVersion401()
         {
             NoahLogContext.log.Info("Update Config Database To Version 401()");
             lock (this)
             {
                 try
                 {

                     // Widens CfgValues.Scope to 100 characters. The idxScope index is dropped
                     // first and recreated last, so the ALTER runs while no index covers the
                     // column. Running the statements out of this order, or partly, leaves the
                     // table without its index.
                     string[] queryList ={
                                             "DROP INDEX [CfgValues].[idxScope]",
                                             "ALTER TABLE [CfgValues] ALTER COLUMN [Scope] [nvarchar](100)",
                                             "CREATE INDEX [idxScope] ON [CfgValues]([Scope])"
                                         };

                     foreach (string query in queryList)
                     {
                         using (SqlCeCommand cmd = new SqlCeCommand(query, sqlCeConnection))
                         {
                             cmd.ExecuteNonQuery();
                         }
                     }                     
                 }
                 catch (Exception ex)
                 {
                     NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.UpdateDatabaseToVersion401: " + ex); 
                     throw;
                 }
             }
         }

        private void UpdateDatabaseToVersion402()
        {

            if (NoahLogContext.log.IsInfoEnabled)
            {
                NoahLogContext.log.InfoFormat("NoahCfgDatabaseAccesslayer.UpdateDatabaseToVersion402: Updating database to version 402");
            }
            lock (this)
            {
                try
                {
                    // Adds ClientVersion as NOT NULL with DEFAULT 1, so the existing row in
                    // Version gets the value 1 instead of breaking the NOT NULL rule.
                    string[] queryList ={"ALTER TABLE [Version] ADD [ClientVersion] [int] NOT NULL DEFAULT 1"};
                    foreach (string query in queryList)
                    {
                        using (SqlCeCommand cmd = new SqlCeCommand(query, sqlCeConnection))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.UpdateDatabaseToVersion402: Exception caught: {0}", ex);
                    throw;
                }

            }
        }

        /// <summary>
        /// Fixed lookup table. For "AppType" it returns one of the four names by index; for
        /// "DataTypes" it returns a bracketed list as text, so GetData(2, "DataTypes") gives the
        /// list that ends in 256 to 260. For "ViewOptions" it maps 0 to 0 and both 1 and 2 to 1.
        /// Any other input returns null, and an index outside 0 to 3 throws for the first two
        /// kinds.
        /// </summary>
        private object GetData(int index, string apptype)
        {
            string[] ApplicationTypes ={ "Fitting", "Measurement", "General", "Noah4Obj"};
            string[] DataTypes ={ "[]", "[" + "1,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23,24,25,26,27,28,29,30,125,126" + "]", "[" + "1,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23,24,25,26,27,28,29,30,125,126,256,257,258,259,260" + "]", "[]"};

            if (apptype == "AppType")
                return ApplicationTypes[index];
            if (apptype == "DataTypes")
                return DataTypes[index];
            if(index == 0 && apptype == "ViewOptions")
                return 0;
            if(index == 1 && apptype == "ViewOptions")
                return 1;
            if(index == 2 && apptype == "ViewOptions")
                return 1;
            return null;
        }

        #region versionNo
                 
        public void UpdateVersionNo(int NewNo)
        {
            lock (this)
            {
                try
                {
                    // The UPDATE has no WHERE clause, so it rewrites every Version row. The 400
                    // step creates exactly one row. The description is set to the current local
                    // time as text.
                    string query = m_szUpdateVersionNo;
                    using (SqlCeCommand cmd = new SqlCeCommand(query, sqlCeConnection))
                    {
                        cmd.Parameters.Add("@newno", SqlDbType.Int).Value = NewNo;
                        cmd.Parameters.Add("@desc", SqlDbType.NVarChar).Value = DateTime.Now.ToString();

                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds a new Version row with version 1 instead of changing an existing row. After this,
        /// GetVersionNo would read whichever row the engine returns first.
        /// </summary>
        private void SetDefaultVersionNo()
        {
            NoahLogContext.log.Info("SetDefaultVersionNo()");
            lock (this)
            {
                try
                {
                    string query = m_szInsertDefaultVersionNo;
                    using (SqlCeCommand cmd = new SqlCeCommand(query, sqlCeConnection))
                    {
                        cmd.Parameters.Add("@newno", SqlDbType.Int).Value = 1;
                        cmd.Parameters.Add("@desc", SqlDbType.NVarChar).Value = DateTime.Now.ToString();

                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error(ex);
                    throw;
                }
            }
        }
        /// <summary>
        /// Shared SQL for the version methods. The SELECT returns the first Version row only,
        /// through ExecuteScalar.
        /// </summary>
        const string m_szInsertDefaultVersionNo = "INSERT INTO Version (Version.Version, Version.Description_) VALUES (@newno, @desc)";
        const string m_szUpdateVersionNo =       "UPDATE Version SET Version.Version = @newno, Version.Description_ = @desc";
        const string m_szGetVersionNo =          "SELECT Version.Version FROM Version";

        public int GetVersionNo()
        {
            lock (this)
            {
                try
                {
                    using (SqlCeCommand cmd = new SqlCeCommand(m_szGetVersionNo, sqlCeConnection))
                    {
                        // ExecuteScalar returns null when the table has no rows. Unboxing that
                        // null throws, which lands in the catch and returns 0, the same result as
                        // a missing table or a DBNull value.
                        object version = cmd.ExecuteScalar();
                        if (version != DBNull.Value)
                        {
                            return ((int) version);
                        }
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("Version in Config database not found will create");
                    NoahLogContext.log.Error(ex);
                }
                return 0;
            }
        }
        #endregion

        #endregion
        //=================================================================================
        #region Database access
        #region Configuration type methods, this is within scope for a https client
        public void DeleteConfigurationData(string dataType, int key1, int key2)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DeleteConfigurationData: ");
            lock (this)
            {
                try
                {
                    // Monitor locks are re-entrant, so GetCount can take the same lock again
                    // inside this one. GetCount matches exact keys, as the DELETE does; because it
                    // returns 0 on its own errors, a failed count also ends here silently with
                    // nothing deleted.
                    if (GetCount(dataType, key1, key2) == 0)
                    {
                        NoahLogContext.log.DebugFormat("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.DeleteConfigurationData: No data for: dataType {0}, key1 {1}, key2 {2}",dataType, key1, key2);
                        return;
                    }
                    // No 0-key fallback here, unlike the keyed GetConfigurationData: only the row
                    // with exactly these keys is removed. Errors from the delete are rethrown.
                    using (SqlCeCommand cmd = new SqlCeCommand("Delete from ConfigTable where DataType =  @datatype AND (Key1=@key1) AND ( Key2=@key2)", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@datatype", SqlDbType.NVarChar).Value = dataType;
                        cmd.Parameters.Add("@key1", SqlDbType.Int).Value = key1;
                        cmd.Parameters.Add("@key2", SqlDbType.Int).Value = key2;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.DeleteConfigurationData: " + ex);
                    throw;
                }
            }
        }

        #region Old config methods
        /// <summary>
        /// 
        /// </summary>
        /// <param name="scope"></param>
        public void DeleteConfigurationData(string scope)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DeleteConfigurationData: ");
            lock (this)
            {
                try
                {
                    // Unlike the keyed overload, this one logs errors and swallows them, so a
                    // failed delete cannot be told apart from a successful one.
                    if (GetScopeCount(scope) == 0)
                    {
                        if (NoahLogContext.log.IsDebugEnabled)
                            NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DeleteConfigurationData: No values for scope: {0}",scope);
                        return;
                    }
                    using (SqlCeCommand cmd = new SqlCeCommand("Delete from CfgValues where Scope =  @scope", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@scope", SqlDbType.NVarChar).Value = scope;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.DeleteConfigurationData: " + ex);
                }
            }
        }

        public void DeleteConfigurationDatabyId(int id)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DeleteConfigurationDatabyId: ");

            lock (this)
            {
                try
                {
                    // Deletes by row ID without a prior count. An ID that does not exist affects
                    // nothing, and errors are logged but not thrown.
                    using (SqlCeCommand cmd = new SqlCeCommand("Delete from CfgValues where ID =  @id", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.DeleteConfigurationData: " + ex);
                }
            }
        }

        private int GetScopeValueCount()
        {
            // Returns 1 without querying the database.
            return 1;
        }

        public void GetConfigurationData(string scope, out byte[] scopeValues)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.GetConfigurationData: scope {0}", scope);
            lock (this)
            {
                // scopeValues stays null when the scope has no rows or when the count fails. If
                // several rows share the scope, the loop keeps the last one read, and the query
                // has no ORDER BY to fix which one that is.
                scopeValues = null;
                try
                {
                    if (GetScopeCount(scope) == 0)
                    {
                        if (NoahLogContext.log.IsDebugEnabled)
                            NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.GetConfigurationData: No values for scope: {0}",scope);
                        return;
                    }
                    using (SqlCeCommand cmd = new SqlCeCommand("Select ScopeValues from CfgValues where Scope = @scope", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@scope", SqlDbType.NVarChar).Value = scope;
                        using (SqlCeDataReader dr = cmd.ExecuteReader())
                        {
                            SmartDataReader sdr = new SmartDataReader(dr);

                            while (sdr.Read())
                            {
                                scopeValues = sdr.GetImage("ScopeValues");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.GetConfigurationData: " + ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="scopeValues"></param>
        /// <param name="ids"></param>
        /// <param name="lastMods"></param>
        public void GetAllConfigurationDataByScope(string scope, out List<byte[]> scopeValues, out List<int> ids, out List<DateTime> lastMods)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.GetAllConfigurationDataByScope: scope {0}", scope);
            lock (this)
            {
                scopeValues = null;
                ids = null;
                lastMods = null;
                try
                {
                    // The count serves as the empty check and as the list capacity. For 0 rows the
                    // three out lists stay null instead of empty.
                    int count = GetScopeCount(scope);
                    if (count == 0)
                    {
                        if (NoahLogContext.log.IsDebugEnabled)
                            NoahLogContext.log.DebugFormat("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.GetAllConfigurationDataByScope: NOAH_E_DB_OBJECT_NOT_FOUND");
                        return;

                    }
                    using (SqlCeCommand cmd = new SqlCeCommand("Select ID,ScopeValues,LastModificationDate from CfgValues where Scope = @scope", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@scope", SqlDbType.NVarChar).Value = scope;
                        using (SqlCeDataReader dr = cmd.ExecuteReader())
                        {
                            SmartDataReader sdr = new SmartDataReader(dr);
                            // The three lists run in parallel: index i in each belongs to the same
                            // CfgValues row. Errors are rethrown after logging.
                            scopeValues = new List<byte[]>(count);
                            ids = new List<int>(count);
                            lastMods = new List<DateTime>(count);
                            while (sdr.Read())
                            {
                                scopeValues.Add(sdr.GetImage("ScopeValues"));
                                ids.Add(sdr.GetInt32("ID"));
                                lastMods.Add(sdr.GetDateTime("LastModificationDate"));
                                if (NoahLogContext.log.IsDebugEnabled)
                                    NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.GetAllConfigurationDataByScope: scope {0} id {1}", scope, sdr.GetInt32("ID"));

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.GetAllConfigurationDataByScope: " + ex);
                    throw;
                }
            }
        }

        public int GetScopeCount(string scope)
        {
            lock (this)
            {
                int count = 0;
                try
                {
                    // Any error returns 0, so callers such as PutConfigurationData treat a failed
                    // count as "no rows" and take the insert path.
                    using (SqlCeCommand cmd = new SqlCeCommand("Select Count(ID) from CfgValues where Scope = @scope", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@scope", SqlDbType.NVarChar).Value = scope;
                        object o = cmd.ExecuteScalar();
                        if (o == DBNull.Value) { count = 0; }
                        else { count = Convert.ToInt32(o); }
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.GetScopeCount: " + ex);
                }
                return count;
            }
        }

        private int UpdateScope(string scope, byte[] scopeValues)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.UpdateScope: scope {0}", scope);
            lock (this)
            {
                int numUpdated = 0;
                try
                {
                    // Changes every row with this scope and stamps each with the local time. It
                    // runs without a transaction, returns how many rows changed, and returns 0 on
                    // error.
                    using (SqlCeCommand cmd = new SqlCeCommand("Update CfgValues set ScopeValues  = @scopevalues,LastModificationDate = @lastmodificationdate where Scope = @scope", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@scope", SqlDbType.NVarChar).Value = scope;
                        cmd.Parameters.Add("@scopevalues", SqlDbType.Image).Value = scopeValues;
                        cmd.Parameters.Add("@lastmodificationdate", SqlDbType.DateTime).Value = DateTime.Now;
                        numUpdated = cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.UpdateScope: " + ex);
                }
                return numUpdated;
            }
        }
        #endregion
        public int UpdateConfigurrationDataById(int id, byte[] scopeValues)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.UpdateConfigurrationDataById: id {0}", id);
            lock (this)
            {
                SqlCeTransaction sqlCeTransaction = null;
                int count = 0;
                try
                {
                    string query = "Update CfgValues set ScopeValues  = @scopevalues,LastModificationDate = @lastmodificationdate where ID = @id";
                    // The single UPDATE runs inside its own transaction, which is committed on
                    // success and rolled back on failure. Errors are not rethrown; the caller sees
                    // a count of 0 when ExecuteNonQuery itself failed.
                    sqlCeTransaction = sqlCeConnection.BeginTransaction();
                    using (SqlCeCommand cmd = new SqlCeCommand(query, sqlCeConnection))
                    {
                        cmd.Transaction = sqlCeTransaction;
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@id", SqlDbType.NVarChar).Value = id;
                        cmd.Parameters.Add("@scopevalues", SqlDbType.Image).Value = scopeValues;
                        cmd.Parameters.Add("@lastmodificationdate", SqlDbType.DateTime).Value = DateTime.Now;
                        count = cmd.ExecuteNonQuery();
                        sqlCeTransaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.UpdateScope: " + ex);
                    if (sqlCeTransaction != null)
                        sqlCeTransaction.Rollback();
                }
                return count;
            }
        }

        public void PutConfigurationData(string scope, byte[] scopeValues)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.PutConfigurationData: scope {0}", scope);
            lock (this)
            {
                SqlCeTransaction sqlCeTransaction = null;
                try
                {
                    // Acts as an upsert: an existing scope goes through UpdateScope, outside any
                    // transaction, and a new one is inserted inside a transaction. All errors are
                    // logged and swallowed.
                    if (GetScopeCount(scope) > 0)
                    {
                        UpdateScope(scope, scopeValues);
                    }
                    else
                    {
                        string query = "Insert into CfgValues(Scope,ScopeValues,LastModificationDate) values(@scope, @scopevalues, @lastmodificationdate)";
                        sqlCeTransaction = sqlCeConnection.BeginTransaction();
                        using (SqlCeCommand cmd = new SqlCeCommand(query, sqlCeConnection))
                        {
                            cmd.Transaction = sqlCeTransaction;
                            cmd.CommandType = CommandType.Text;
                            cmd.Parameters.Add("@scope", SqlDbType.NVarChar).Value = scope;
                            cmd.Parameters.Add("@scopevalues", SqlDbType.Image).Value = scopeValues;
                            cmd.Parameters.Add("@lastmodificationdate", SqlDbType.DateTime).Value = DateTime.Now;
                            cmd.ExecuteNonQuery();
                            sqlCeTransaction.Commit();
                        }
                    }
                    return;
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.PutConfigurationData: " + ex);
                    if (sqlCeTransaction != null)
                        sqlCeTransaction.Rollback();
                    return;
                }
            }
        }

        public void PutConfigurationdataByScope(string scope, byte[] scopeValue)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.PutConfigurationdataByScope: {0}", scope);
            lock (this)
            {
                SqlCeTransaction sqlCeTransaction = null;
                try
                {
                    // Always inserts, even when the scope already exists. Repeated calls therefore
                    // create several rows with one scope, which GetAllConfigurationDataByScope
                    // returns with their IDs and DeleteConfigurationDatabyId can remove one at a
                    // time.
                    string query = "Insert into CfgValues(Scope,ScopeValues,LastModificationDate) values(@scope, @scopevalues, @lastmodificationdate)";
                    sqlCeTransaction = sqlCeConnection.BeginTransaction();
                    using (SqlCeCommand cmd = new SqlCeCommand(query, sqlCeConnection))
                    {
                        cmd.Transaction = sqlCeTransaction;
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@scope", SqlDbType.NVarChar).Value = scope;
                        cmd.Parameters.Add("@scopevalues", SqlDbType.Image).Value = scopeValue;
                        cmd.Parameters.Add("@lastmodificationdate", SqlDbType.DateTime).Value = DateTime.Now;
                        cmd.ExecuteNonQuery();
                        sqlCeTransaction.Commit();
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.PutConfigurationData: " + ex);
                    if (sqlCeTransaction != null)
                        sqlCeTransaction.Rollback();
                }
            }
        }
        #endregion

        #region New Config methods
        public void GetConfigurationData(string dataType, int key1, int key2, out byte[] data)
        {
            lock (this)
            {
                data = null;
                try
                {
                    // A key of 0 in a stored row matches any requested key, and ordering by Key1
                    // then Key2 descending picks the most specific row. Example with rows (T,5,7),
                    // (T,5,0) and (T,0,0): a request for (T,5,7) returns (5,7), (T,5,9) returns
                    // (5,0), and (T,3,7) returns (0,0). This ranking holds only while the real
                    // keys are above 0.
                    using (SqlCeCommand cmd = new SqlCeCommand("SELECT Top(1) * FROM ConfigTable WHERE DataType=@datatype AND (Key1=@key1 OR Key1=0) AND ( Key2=@key2 OR Key2=0) ORDER BY Key1 DESC, Key2 DESC", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@datatype", SqlDbType.NVarChar).Value = dataType;
                        cmd.Parameters.Add("@key1", SqlDbType.Int).Value = key1;
                        cmd.Parameters.Add("@key2", SqlDbType.Int).Value = key2;
                        using (SqlCeDataReader dr = cmd.ExecuteReader())
                        {
                            SmartDataReader sdr = new SmartDataReader(dr);
                            while (sdr.Read())
                            {
                                data = sdr.GetImage("Data");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged only, so data stays null and looks the same as "no
                    // matching row".
                    NoahLogContext.log.ErrorFormat("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.GetConfigurationData: " + ex);
                }
            }
        }

        public int GetCount(string dataType, int key1, int key2)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.GetCount: Datatype {0} key1 {1} key {2}",dataType, key1, key2);
            lock (this)
            {
                int count = 0;
                try
                {
                    // Exact match on all three values, with no 0 fallback. This is the count that
                    // the keyed put and delete use to choose their path.
                    using (SqlCeCommand cmd = new SqlCeCommand("SELECT COUNT(*) FROM ConfigTable WHERE DataType=@datatype AND (Key1=@key1) AND ( Key2=@key2)", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@datatype", SqlDbType.NVarChar).Value = dataType;
                        cmd.Parameters.Add("@key1", SqlDbType.Int).Value = key1;
                        cmd.Parameters.Add("@key2", SqlDbType.Int).Value = key2;
                        object o = cmd.ExecuteScalar();
                        if (o == DBNull.Value) { count = 0; }
                        else { count = Convert.ToInt32(o); }
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.GetScopeCount: " + ex);
                }
                if (NoahLogContext.log.IsDebugEnabled)
                    NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.GetCount: Count {0}", count);
                return count;
            }
        }

        private int UpdateScope(string dataType, int key1, int key2, byte[] data)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.UpdateScope: ");
            lock (this)
            {
                int numUpdated = 0;
                try
                {
                    // Updates only the row with exactly these keys and stamps it with the local
                    // time. It returns the number of rows changed and 0 on error.
                    using (SqlCeCommand cmd = new SqlCeCommand("UPDATE ConfigTable SET Data=@data, LastModificationDate = @lastmodificationdate WHERE DataType=@datatype AND Key1=@key1 AND Key2=@key2", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        cmd.Parameters.Add("@datatype", SqlDbType.NVarChar).Value = dataType;
                        cmd.Parameters.Add("@key1", SqlDbType.Int).Value = key1;
                        cmd.Parameters.Add("@key2", SqlDbType.Int).Value = key2;
                        cmd.Parameters.Add("@data", SqlDbType.Image).Value = data;
                        cmd.Parameters.Add("@lastmodificationdate", SqlDbType.DateTime).Value = DateTime.Now;
                        numUpdated = cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.UpdateScope: " + ex);
                }
                return numUpdated;
            }
        }

        public void PutConfigurationData(string dataType, int key1, int key2, byte[] data)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.PutConfigurationData: ");
            lock (this)
            {
                SqlCeTransaction sqlCeTransaction = null;
                try
                {
                    // Upsert on the exact keys. Storing keys (0,0) for a data type therefore sets
                    // the fallback that the keyed GetConfigurationData returns for any keys that
                    // lack their own row.
                    if (GetCount(dataType, key1, key2) > 0)
                    {
                        UpdateScope(dataType, key1, key2, data);
                    }
                    else
                    {
                        sqlCeTransaction = sqlCeConnection.BeginTransaction();
                        using (SqlCeCommand cmd = new SqlCeCommand("INSERT INTO ConfigTable (DataType, Key1, Key2, Data, LastModificationDate) VALUES (@datatype, @key1, @key2, @data, @lastmodificationdate)", sqlCeConnection))
                        {
                            cmd.Transaction = sqlCeTransaction;
                            cmd.CommandType = CommandType.Text;
                            cmd.Parameters.Add("@datatype", SqlDbType.NVarChar).Value = dataType;
                            cmd.Parameters.Add("@key1", SqlDbType.Int).Value = key1;
                            cmd.Parameters.Add("@key2", SqlDbType.Int).Value = key2;
                            cmd.Parameters.Add("@data", SqlDbType.Image).Value = data;
                            cmd.Parameters.Add("@lastmodificationdate", SqlDbType.DateTime).Value = DateTime.Now;
                            cmd.ExecuteNonQuery();
                            sqlCeTransaction.Commit();
                        }
                    }
                    return;
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer.PutConfigurationData: " + ex);
                    if (sqlCeTransaction != null)
                        sqlCeTransaction.Rollback();
                    return;
                }
            }
        }
        #endregion
        #region Other methods
        /// <summary>
        /// Copies the database to a temporary folder, validates the copy and zips it into the backup folder
        /// </summary>
        public bool CreateBackUp(string destPath)
        {
            lock (this)
            {
                try
                {
                    if (NoahLogContext.log.IsDebugEnabled)
                        NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.CreateBackUp: {0}", destPath);
                    // The copy is staged in a fixed folder under CommonApplicationData.
                    // ZipBackupFile later deletes that whole folder.
                    string temppath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                   "PRIVEVEX\\Noah\\NoahBackupTemp2\\");
                    if (!Directory.Exists(destPath))
                        Directory.CreateDirectory(destPath);
                    if (!Directory.Exists(temppath))
                        Directory.CreateDirectory(temppath);

                    // The shared connection is closed and reopened just before the copy, and the
                    // copy is taken while the lock keeps this class's other methods from using the
                    // connection.
                    sqlCeConnection.Close();
                    sqlCeConnection.Open();

                    _destPathFileName = Path.Combine(destPath, Settings.Default.NOAHCfgDatabaseConnectionString);
                    _tempPathFileName = Path.Combine(temppath, Settings.Default.NOAHCfgDatabaseConnectionString);

                    // Overwrite is on, so a temp copy left over from an earlier run is replaced.
                    File.Copy(DatabaseName, _tempPathFileName, true);
                    
                    if (NoahLogContext.log.IsDebugEnabled)
                        NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.CreateBackUp: Cpy {0} {1} ",  DatabaseName,  _tempPathFileName);
                    
                    // The copy must open, with either connection string, and hold version 401 or
                    // higher; otherwise the thrown DataException ends the backup before any zip is
                    // made.
                    if (!IsValidSqlDatabase(_tempPathFileName))
                    {
                        throw new DataException("Error validating CFG backup");
                    }
                    // Zipping runs in the background, so the method returns before the zip exists.
                    // It returns true on every path, including when the steps above failed and
                    // only a log line was written.
                    Thread backupThread = new Thread(ZipBackupFile) { IsBackground = true };
                    backupThread.Start();
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.CreateBackUp: Exception {0}", ex);
                }
            }
            return true;
        }
        /// <summary>
        /// Zip up backup file
        /// </summary>
        private void ZipBackupFile()
        {
            try
            {
                // The zip is first written next to the temp copy, as the copy's name plus ".zip".
                string outputFile = _tempPathFileName + ".zip";
                if (NoahLogContext.log.IsDebugEnabled)
                    NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.ZipBackupFile: {0}", outputFile);
                using (var s = new ZipOutputStream(File.Create(outputFile)))
                {
                    // Level 9 is the highest compression setting that SharpZipLib accepts.
                    s.SetLevel(9);

                    byte[] buffer = new byte[4096];

                    // The entry is named after the temp file path. DbRestore keeps only
                    // Path.GetFileName of each entry name, so the folder part does not matter when
                    // restoring.
                    var entry = new ZipEntry(_tempPathFileName) { DateTime = DateTime.Now};
                    
                    s.PutNextEntry(entry);
                    using (FileStream fs = File.OpenRead(_tempPathFileName))
                    {
                        int sourceBytes;
                        // Copies in 4096-byte chunks until Read returns 0. The last pass writes
                        // zero bytes, which adds nothing to the zip.
                        do
                        {
                            sourceBytes = fs.Read(buffer, 0, buffer.Length);
                            s.Write(buffer, 0, sourceBytes);
                        } while (sourceBytes > 0);
                    }
                    s.Finish();
                    s.Close();
                }
                // The target folder is the folder of _destPathFileName, which is destPath.
                // File.Copy is called without overwrite, so an existing zip of the same name there
                // makes it throw; the catch logs this and the finally block still cleans up.
                FileInfo destpathFileinfo = new FileInfo(_destPathFileName);
                var listdir = destpathFileinfo.DirectoryName;
                var zipFileInfo = new FileInfo(outputFile);
                if (listdir != null)
                {
                    if (NoahLogContext.log.IsDebugEnabled)
                        NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.ZipBackupFile: Cpy {0} {1}", outputFile,Path.Combine(listdir, zipFileInfo.Name));
                    File.Copy(outputFile, Path.Combine(listdir, zipFileInfo.Name));
                }
                else
                {
                    throw new Exception("Backup destination directory is null");
                }
                // Removes the temp copy and the temp zip, then deletes the whole temp folder
                // recursively.
                if (File.Exists(_tempPathFileName))
                    File.Delete(_tempPathFileName);
                if (File.Exists(outputFile))
                    File.Delete(outputFile);

                if (zipFileInfo.DirectoryName != null)
                    Directory.Delete(zipFileInfo.DirectoryName, true);
                else
                    if (NoahLogContext.log.IsInfoEnabled)
                        NoahLogContext.log.InfoFormat("NoahCfgDatabaseAccesslayer.ZipBackupFile:  Could not delete temp. backup directory");

            }
            catch (Exception ex)
            {
                NoahLogContext.log.ErrorFormat("NoahCfgDatabaseInterface.NoahCfgDatabaseAccesslayer::ZipBackupFile: {0}", ex);
            }
            finally
            {
                // Runs the cleanup again, so the temp zip and temp folder are removed even when
                // zipping or copying failed.
                try
                {
                    FileInfo temppathFileinfo = new FileInfo(_tempPathFileName);

                    if (File.Exists(_tempPathFileName + ".zip"))
                    {
                        File.Delete(_tempPathFileName + ".zip");
                    }
                    if (temppathFileinfo.DirectoryName != null && Directory.Exists(temppathFileinfo.DirectoryName))
                    {
                        Directory.Delete(temppathFileinfo.DirectoryName, true);
                    }
                }
                catch (Exception e)
                {
                    NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.ZipBackupFile: Exception {0}", e);
                }
            }
        }

        private bool IsValidSqlDatabase(string databasefile)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.IsValidSqlDatabase: ");
            try
            {
                // Checks a file other than the live one, using the same limits but a connection of
                // its own.
                SqlCeConnection connection = new SqlCeConnection();
                connection.ConnectionString = string.Format("Data Source='{0}' ;Max Buffer Size = {1}; Max Database Size = {2}",
                    databasefile, MaxBufferSize, MaxDatabaseSize);



                try
                {    
                    connection.Open();
                }
                catch (SqlCeException sqlEx)
                {
                    // With native error 25028 the open is retried with the extended string. Any
                    // other SqlCeException is swallowed here; the query below then fails on the
                    // unopened connection, and the outer catch turns that into false.
                    if (sqlEx.NativeError == 25028)
                    {
                        string encuntstr = string.Format("Data Source='{0}' ;Max Buffer Size = {1}; Max Database Size = {2}",
                                                        databasefile, MaxBufferSize, MaxDatabaseSize);
                        encuntstr = encuntstr + "; " + Util.GetTotalTime();
                        connection.ConnectionString = encuntstr;
                        connection.Open();
                    }
                }
                try
                {
                    using (SqlCeCommand cmd = new SqlCeCommand("SELECT [Version].[Version] FROM [Version]", connection))
                    {
                        object o = cmd.ExecuteScalar();
                        // Valid means the first Version row holds 401 or higher. An empty table
                        // gives null and returns false, and a DBNull value fails the cast, which
                        // also ends in false.
                        if (o == null || (int) o < 401)
                        {
                            return false;
                        }
                    }
                    return true;
                }
                finally
                {
                    connection.Close();
                }
            }
            catch (Exception ex)
            {
                NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.IsValidSqlDatabase: {0}", ex);
            }
            return false;
        }

        public object DbRepair(object o)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DbRepair: ");
            lock (this)
            {
                try
                {
                    // Repair works on the file itself, so the shared connection is closed first.
                    // The finally block reopens it whatever the outcome. The argument is not read
                    // and the result is always null.
                    sqlCeConnection.Close();
                    string conn = "";
                    if (ServerSettings.Instance.TotalTimeSetSecondary)
                    {
                        conn = ConnectionString;
                    }
                    else
                    {
                        conn = UConnectionString;
                    }

                    using (SqlCeEngine eng = new SqlCeEngine(conn))
                    {
                        eng.Repair(conn, RepairOption.RecoverCorruptedRows);
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.Error(ex.Message);
                }
                finally
                {
                    sqlCeConnection.Open();
                }
            }
            return null;
        }

        public bool DbRestore(string restorePath)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DbRestore: " + restorePath);
            lock (this)
            {
                try
                {
                    // restorePath now names the expected database file inside the given folder,
                    // and bareFile remembers that name. If a zip with the same name plus ".zip"
                    // exists, the zip is used instead of any bare file.
                    restorePath = Path.Combine(restorePath, Settings.Default.NOAHCfgDatabaseConnectionString);
                    string bareFile = restorePath;
                    if (File.Exists(restorePath + ".zip"))
                    {
                        restorePath += ".zip";
                        string extractDir = String.Empty;
                        var listdir = Path.GetDirectoryName(restorePath);
                        using (ZipInputStream s = new ZipInputStream(File.OpenRead(restorePath)))
                        {
                            ZipEntry entry;
                            while ((entry = s.GetNextEntry()) != null)
                            {
                                if (entry.IsFile)
                                {
                                    if (entry.Name != "")
                                    {
                                        // Each file entry is extracted into a NoahRestoreTemp2
                                        // folder beside the zip, under its bare file name. With
                                        // several entries, restorePath ends at the last one
                                        // extracted.
                                        extractDir = Path.Combine(listdir,Path.Combine("NoahRestoreTemp2", Path.GetFileName(entry.Name)));
                                        if (!File.Exists(extractDir) && !Directory.Exists(extractDir))
                                            Directory.CreateDirectory(Path.GetDirectoryName(extractDir));
                                        using (FileStream streamWriter = File.Create(extractDir))
                                        {
                                            int size = 2048;
                                            byte[] data = new byte[size];
                                            while (true)
                                            {
                                                size = s.Read(data, 0, data.Length);
                                                if (size > 0)
                                                    streamWriter.Write(data, 0, size);
                                                else
                                                    break;
                                            }
                                            streamWriter.Close();
                                        }
                                    }
                                }
                            }
                            s.Close();
                            restorePath = extractDir;
                        }
                    }

                    string testcntstr = "";
                    try
                    {
                        testcntstr = string.Format("Data Source='{0}' ;Max Buffer Size = {1}; Max Database Size = {2}", restorePath, MaxBufferSize, MaxDatabaseSize);
                        // IsEncrypted tries the plain string on the candidate file. If the open
                        // fails with native error 25028, the extended string is used instead. The
                        // flag is then set to match, so after the copy the live file is opened
                        // with the right string.
                        if (!IsEncrypted(testcntstr))
                        {
                            NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DbRestore: Calling EnsureSqlCeEngineVersion40. Unprotected. AllowUpgradeToSqlCeEngineVersion40 ={0}", Utility.AllowUpgradeToSqlCeEngineVersion40);
                            Utility.EnsureSqlCeEngineVersion40(testcntstr, "NoahCfgDatabaseAccesslayer.DbRestore: ", EnsureSqlCeEngineVersion40Callback, false);
                   

                            ServerSettings.Instance.TotalTimeSetSecondary = false;
                        }
                        else
                        {
                            testcntstr = testcntstr + "; " + PRIVEVEX.Noah.CommonUtil.Util.GetTotalTime();
                            NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DbRestore: Calling EnsureSqlCeEngineVersion40.Protected. AllowUpgradeToSqlCeEngineVersion40 ={0}", Utility.AllowUpgradeToSqlCeEngineVersion40);
                            Utility.EnsureSqlCeEngineVersion40(testcntstr, "NoahCfgDatabaseAccesslayer.DbRestore: ", EnsureSqlCeEngineVersion40Callback, false);
                            ServerSettings.Instance.TotalTimeSetSecondary = true;
                        }
                    }
                    catch (Exception ex)
                    {
                       NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.DbRestore: Failed in Utility.EnsureSqlCeEngineVersion40 Exception caught: {0}", ex);
                        // A failed engine check is rethrown to the outer catch, which logs it and
                        // skips the copy, so the live file stays as it was.
                        throw;
                    }

                    // The shared connection must be closed before the live file is overwritten by
                    // File.Copy below.
                    sqlCeConnection.Close();

                    if (File.Exists(restorePath))
                    {
                        if (NoahLogContext.log.IsInfoEnabled)
                            NoahLogContext.log.InfoFormat("NoahCfgDatabaseAccesslayer.DbRestore: {0}", restorePath);
                        File.Copy(restorePath, DatabaseName, true);
                        // Only a file extracted from the zip is removed, with its NoahRestoreTemp2
                        // folder. A bare file and the folder the user picked stay as they are.
                        if (restorePath != bareFile)
                        {
                            // Only a file extracted from the zip is removed, along with its
                            // NoahRestoreTemp2 folder. Directory.Delete here is not recursive.
                            File.Delete(restorePath);
                            Directory.Delete(Path.GetDirectoryName(restorePath));
                        }
                    }
                    else
                    {
                        NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.DbRestore: {0} Does not exists", restorePath);
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.DbRestore: {0}", ex);
                }
                finally
                {
                    if (NoahLogContext.log.IsDebugEnabled)
                        NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DbRestore: Opening SQL again");
                    try
                    {
                        // Reopens the shared connection whatever happened above, so that a failed
                        // restore still leaves the class usable.
                        sqlCeConnection.Open();
                    }
                    catch (SqlCeException sqlEx)
                    {
                        if (sqlEx.NativeError == 25028)
                        {
                            if (sqlCeConnection.State != ConnectionState.Closed)
                                sqlCeConnection.Close();
                                
                            var cnstr = sqlCeConnection.ConnectionString;
                            // cnstr was read before either branch runs, and the two strings always
                            // differ, so at most one branch runs. Example: the plain string fails,
                            // the first branch switches to ConnectionString and sets the flag to
                            // true, and the second comparison still sees the old plain string and
                            // is skipped.
                            if (UConnectionString == cnstr)
                            {
                                ServerSettings.Instance.TotalTimeSetSecondary = true;
                                sqlCeConnection.ConnectionString = ConnectionString;
                                sqlCeConnection.Open();
                                if (NoahLogContext.log.IsDebugEnabled)
                                    NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DbRestore: Going from open to closed.");
                            }

                            if (ConnectionString == cnstr)
                            {
                                ServerSettings.Instance.TotalTimeSetSecondary = false;
                                sqlCeConnection.ConnectionString = UConnectionString;
                                sqlCeConnection.Open();
                                if (NoahLogContext.log.IsDebugEnabled)
                                    NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DbRestore: Going from closed to open");
                            }
                        }
                    }

                    // Update to new version if that has occured.
                    if (NoahLogContext.log.IsDebugEnabled)
                        NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DbRestore: Checking database version");
                    // A restored file with an older version is upgraded here. DbRestore returns
                    // true on every path, including when the restore failed and was only logged.
                    DatabaseUpdaterCheck();
                }
            }
            return true;
        }

        private bool IsEncrypted(string cntstr)
        {
            try
            {
                // Probes the file with the given string. It returns true only for native error
                // 25028; a successful open or any other SqlCeException returns false, and
                // non-SqlCeException errors are rethrown.
                SqlCeConnection sqlCnn = new SqlCeConnection(cntstr);
                sqlCnn.Open();
                sqlCnn.Close();
            }
            catch (SqlCeException sqlEx)
            {
                if (sqlEx.NativeError == 25028) 
                {
                    return true;
                }
            }
            catch (Exception)
            {
                throw;
            }

            return false;
        }
        /// <summary>
        /// Create a new blank database is non exists, using a .sql script in this libarary
        /// </summary>
        public void CreateDatabase()
        {
            try
            {
                // Does nothing if the file exists. A new file is always made with the plain
                // string, so the flag is forced to false to match it.
                if (File.Exists(DatabaseName) == false)
                {
                    NoahLogContext.log.InfoFormat("NoahCfgDatabaseAccesslayer.CreateDatabase: Creating new SQL Compact Database for Cfg {0}", DatabaseName);
                    String conStr = UConnectionString;
                    ServerSettings.Instance.TotalTimeSetSecondary = false;
                    using (SqlCeEngine eng = new SqlCeEngine(conStr))
                    {
                        eng.CreateDatabase();
                    }

                    SqlCeConnection conn;
                    conn = new SqlCeConnection(conStr);
                    conn.Open();
                    try
                    {
                        using (SqlCeCommand cmd = new SqlCeCommand())
                        {
                            cmd.Connection = conn;
                            // The schema comes from an embedded script. If the resource is not
                            // found, the method returns with an empty database file and no tables.
                            String text = ResourceUtility.GetFromResources("NoahCfgDatabaseInterface.NoahCfgDatabase.sql", Assembly.GetExecutingAssembly());
                            if (text != null)
                            {
                                StringBuilder sb = new StringBuilder();
                                // Splitting on both \n and \r with RemoveEmptyEntries means CRLF
                                // line ends produce no blank lines. Each line is trimmed only at
                                // its end, so a GO line that starts with spaces is not treated as
                                // a separator.
                                string[] lines = text.Split("\n\r".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

                                foreach (string s in lines)
                                {
                                    var line = s.TrimEnd("\n\r\t ".ToCharArray());
                                    // A line that is exactly GO ends a batch, and each batch runs
                                    // as its own command. Example: "CREATE TABLE A (...)", "GO",
                                    // "// note", "CREATE INDEX ..." runs two commands, and the //
                                    // line is dropped. A failing batch is logged and the following
                                    // batches still run.
                                    if (line == "GO")
                                    {
                                        cmd.CommandText = sb.ToString();
                                        sb = new StringBuilder();
                                        if (cmd.CommandText.Length > 0)
                                        {
                                            try
                                            {
                                                cmd.ExecuteNonQuery();
                                            }
                                            catch (Exception ex)
                                            {
                                                NoahLogContext.log.Error(ex);
                                            }
                                        }
                                    }
                                    else if (!line.StartsWith("//"))
                                    {
                                        if (sb.Length > 0)
                                        {
                                            sb.Append("\n");
                                        }
                                        sb.Append(line);
                                    }
                                }
                                // A last batch with no closing GO is still run.
                                if (sb.Length > 0)
                                {
                                    cmd.CommandText = sb.ToString();
                                    try
                                    {
                                        cmd.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        NoahLogContext.log.Error(ex);
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
            catch (Exception ex)
            {
                if (NoahLogContext.log.IsErrorEnabled)
                {
                    NoahLogContext.log.Error(ex);
                }
                throw;
            }
        }

        public void GetScopes(out string[] scopes)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.GetScopes: ");
            scopes = null;

            lock (this)
            {
                try
                {
                    // First counts the rows to size the array, then fills it in ID order. On an
                    // error, scopes keeps what it held at that point: null if the count failed,
                    // otherwise the array filled so far. The error is logged and not thrown.
                    using (SqlCeCommand cmd = new SqlCeCommand("Select Count(ID) from CfgValues", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        object o = cmd.ExecuteScalar();
                        scopes = o == DBNull.Value ? new string[0] : new string[Convert.ToInt32(o)];
                    }
                    using (SqlCeCommand cmd = new SqlCeCommand("Select Scope from CfgValues order by ID", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        using (SqlCeDataReader dr = cmd.ExecuteReader())
                        {
                            var sdr = new SmartDataReader(dr);
                            int i = 0;
                            while (sdr.Read())
                            {
                                scopes[i] = sdr.GetString("Scope");
                                i++;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.GetScopes: Exception caught: {0}",ex);
                    return;
                }
            }
        }

        public void GetCfgTableValues(out List<string> scopes, out List<byte[]> scopeValues)
        {
            scopes = new List<string>();
            scopeValues = new List<byte[]>();

           lock (this)
            {
                try
                {
                    // Returns two parallel lists in ID order. A DBNull in either column fails its
                    // cast, and that exception is rethrown after logging.
                    using (SqlCeCommand cmd = new SqlCeCommand("Select Scope, ScopeValues from CfgValues order by ID", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        using (var sdr = cmd.ExecuteReader())
                        {
                            while (sdr.Read())
                            {
                                scopes.Add((string)sdr["Scope"]);

                                scopeValues.Add((byte[])sdr["scopeValues"]);
                            }
                        }
                    }
                }

                catch (Exception ex)
                {
                    NoahLogContext.log.ErrorFormat("GetCfgTableValues.GetScopes: Exception caught: {0}", ex);
                    throw;
                }
            }
        }

        public void GetConfigTableValues(out List<string> dataTypes, out List<int> keys1, out List<int> keys2, out List<byte[]> data)
        {
            dataTypes = new List<string>();
            keys1 = new List<int>();
            keys2 = new List<int>();
            data = new List<byte[]>();

            lock (this)
            {
                try
                {
                    // Returns four parallel lists, one entry per ConfigTable row. With no ORDER
                    // BY, the row order is whatever the engine returns. A DBNull in any column
                    // fails its cast and is rethrown.
                    using (SqlCeCommand cmd = new SqlCeCommand("Select DataType, Key1, Key2, Data from ConfigTable", sqlCeConnection))
                    {
                        cmd.CommandType = CommandType.Text;
                        using (var sdr = cmd.ExecuteReader())
                        {
                            while (sdr.Read())
                            {
                                dataTypes.Add((string)sdr["DataType"]);
                                keys1.Add((int)sdr["Key1"]);
                                keys2.Add((int)sdr["Key2"]);
                                data.Add((byte[])sdr["Data"]);
                            }
                        }
                    }
                }

                catch (Exception ex)
                {
                    NoahLogContext.log.ErrorFormat("GetCfgTableValues.GetScopes: Exception caught: {0}", ex);
                    throw;
                }
            }
        }
        #endregion
        #endregion

        #region Private Methods
        private SqlCeConnection MakeSqlConnection()
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.MakeSqlConnection: Settings {0}", ServerSettings.Instance.TotalTimeSetSecondary);
            // Returns a new, unopened connection whose string follows the current flag; callers
            // must open it. This is the single place where the flag is turned into a connection
            // string.
            SqlCeConnection connection = new SqlCeConnection();
            if (ServerSettings.Instance.TotalTimeSetSecondary)
            {
                connection.ConnectionString = ConnectionString;
            }
            else
            {
                connection.ConnectionString = UConnectionString;
            }
            return connection;
        }

        #endregion
        #region Server settings

        public object SetTotalTimeSecondaryAsync(object data)
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.SetTotalTimeSecondary: ");
            lock (this)
            {
                try
                {
                    // The file must be closed before SqlCeEngine works on it.
                    if (sqlCeConnection.State == ConnectionState.Open)
                    {
                        sqlCeConnection.Close();
                    }
                    // When the flag is already true, this only logs, sets the flag to false and
                    // reopens with the plain string. If the file still needs the extended string,
                    // that open fails with native error 25028, and the catch below flips the flag
                    // back to true and reopens.
                    if (ServerSettings.Instance.TotalTimeSetSecondary)
                    {
                        NoahLogContext.log.ErrorFormat("NoahCfgDatabaseAccesslayer.SetTotalTimeSecondary: Mismatch between Server setings and actual state.");
                        ServerSettings.Instance.TotalTimeSetSecondary = false;
                    }
                    else
                    {
                        // Compact the database to secondary database with the real time.
                        using (SqlCeEngine eng = new SqlCeEngine(this.UConnectionString))
                        {
                            if (NoahLogContext.log.IsDebugEnabled)
                                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.SetTotalTimeSecondary: Start CMP");
                            IsTimeRunningP = true;
                            // Compact takes the file through the plain string and is given the
                            // extended string as its target. After it finishes, the flag is set to
                            // true so that the new connection uses the extended string.
                            eng.Compact(this.ConnectionString);
                        }
                        if (NoahLogContext.log.IsDebugEnabled)
                            NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.SetTotalTimeSecondary: End CMP");
                        ServerSettings.Instance.TotalTimeSetSecondary = true;
                    }
                    sqlCeConnection = this.MakeSqlConnection();
                    sqlCeConnection.Open();
                   
                    if (NoahLogContext.log.IsDebugEnabled)
                        NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.SetTotalTimeSecondary: Database !default isOpen;");
                }
                catch (SqlCeException sqlEx)
                {
                    // Native error 25028 flips the flag once and reopens. Other SqlCeException
                    // codes leave the connection closed and are not logged, and exceptions of
                    // other types leave the method.
                    if (sqlEx.NativeError == 25028)
                    {
                        if (NoahLogContext.log.IsDebugEnabled)
                            NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.SetTotalTime: SQLException flip server setting and try again.");

                        ServerSettings.Instance.TotalTimeSetSecondary = !ServerSettings.Instance.TotalTimeSetSecondary;
                        NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.DbRestore: Flip setting {0}",ServerSettings.Instance.TotalTimeSetSecondary);
                        sqlCeConnection = this.MakeSqlConnection();
                        sqlCeConnection.Open();
                    }
                }
            }
            // Cleared after the lock is released, once the method has run to here.
            IsTimeRunningP = false;
            return null;
        }

        public object RemoveTotalSecondaryTime()
        {
            // Only logs. It changes nothing and returns null.
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.RemoveTotalSecondaryTime Not impl: ");
            return null;
        }


        public object GetTotalTimeSecondarySet()
        {
            if (NoahLogContext.log.IsDebugEnabled)
                NoahLogContext.log.DebugFormat("NoahCfgDatabaseAccesslayer.GetTotalTimeSecondarySet: {0}", ServerSettings.Instance.TotalTimeSetSecondary);
            // Returns the current flag, boxed as an object.
            return ServerSettings.Instance.TotalTimeSetSecondary;
        }

        public bool IsTimeRunningSecondary()
        {
            // Reads the field without taking the lock, so it can be polled while
            // SetTotalTimeSecondaryAsync holds the lock during compaction.
            return this.IsTimeRunningP;
        }

        #endregion
    }
}
