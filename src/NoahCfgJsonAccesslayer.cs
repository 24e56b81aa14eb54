/*
 * Keeps the whole configuration store in memory as one object graph read from a JSON file, and
 * serves lookups, inserts, updates and deletes of scope records (CfgValues) and keyed data records
 * (ConfigTables) against that graph. The single shared instance is built lazily under a lock; its
 * constructor either loads the existing file or creates and writes a fresh empty configuration.
 * Each mutating method edits the in-memory lists and then, in its finally block, calls
 * UpdateConfiguration, which rewrites the whole file on success or re-reads the file on failure so
 * the failed edit is dropped. Lookup methods work on memory only.
 */
using PRIVEVEX.Noah.CommonUtil;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static CoreHelper.Utils;

namespace NoahCfgDatabaseInterface
{
    /// <summary>
    /// Implements the dispose pattern and the access-layer interface; the interface calls map onto
    /// the two lists held in Configuration, and persistence is always the whole graph at once.
    /// </summary>
    class NoahCfgJsonAccesslayer : IDisposable,
                                   INoahCfgAccesslayer
    {
        #region members
        /// <summary>
        /// Set once by InternalDispose, so a second Dispose neither writes the file again nor
        /// touches the already cleared Configuration.
        /// </summary>
        private bool Disposed;
        private static NoahCfgJsonAccesslayer _Instance;
        /// <summary>
        /// The shared in-memory graph that every method reads or edits; it is replaced by
        /// ReadConfiguration on construction, failed mutations and restore, and set to null on
        /// dispose.
        /// </summary>
        private Configuration Configuration;
        /// <summary>
        /// Stamped only into a newly created configuration; a loaded file keeps its own Version,
        /// which is what GetVersionNo returns.
        /// </summary>
        int Version = 1;
        private static readonly string ConfigurationFilePath = CoreHelper.Utils.ConfigurationFilePath;
        /// <summary>
        /// Guards only the creation of the single instance, not the methods that later use it.
        /// </summary>
        private static readonly object InstanceLock = new object();
        public NoahCfgJsonAccesslayer()
        {
            // An existing file is loaded as is; a new empty configuration is written to disk at once,
            // so that the next start finds a readable file.
            if (File.Exists(ConfigurationFilePath))
            {
                Configuration = ReadConfiguration();
            }
            else
            {
                Configuration = new Configuration();
                Configuration.Version = Version;
                Configuration.NextID = 1;
                Configuration.CfgValues = new List<CfgValues>();
                Configuration.ConfigTables = new List<ConfigTable>();
                Util.CreateFileAccessSysAdm(ConfigurationFilePath);
                WriteConfiguration(Configuration);
            }
        }
        public static NoahCfgJsonAccesslayer Instance
        {
            get
            {
                // Make this singleton thread safe. Double check locking
                if (_Instance == null)
                {
                    lock (InstanceLock)
                    {
                        if (_Instance == null)
                        {
                            _Instance = new NoahCfgJsonAccesslayer();
                        }
                    }
                }
                return _Instance;
            }
        }
        #endregion members

        /// <summary>
        /// Deserializes the entire file into a new graph; read or parse exceptions are not caught
        /// here and so reach the constructor, UpdateConfiguration or DbRestore.
        /// </summary>
        Configuration ReadConfiguration()
        {
            Configuration configuration = JsonConvert.DeserializeObject<Configuration>(File.ReadAllText(ConfigurationFilePath));
            return configuration;
        }
        /// <summary>
        /// Writes one debug line per record whose Scope is contained in scopes, with ident
        /// labelling the dump and the byte array rendered as a comma separated string.
        /// </summary>
        void LogCfgValues(string ident, string[] scopes, Configuration c)
        {
            foreach( CfgValues cfgValue in c.CfgValues)
            {
                if (scopes.Contains(cfgValue.Scope))
                {
                    l.log.DebugFormat("NoahCfgJsonAccesslayer.WriteConfiguration: {0} scope {1}, value {2}", ident, cfgValue.Scope, Util.ArrayToCommaSepString(cfgValue.ScopeValue));
                }
            }
        }

        /// <summary>
        /// Serializes the whole graph and overwrites the file; a null graph is logged and nothing
        /// is written, while any other failure is logged and rethrown, so a failed save inside a
        /// finally block propagates out of the mutating method.
        /// </summary>
        void WriteConfiguration(Configuration configuration)
        {
            try
            {
                if (configuration == null)
                {
                    l.log.ErrorFormat("NoahCfgJsonAccesslayer.WriteConfiguration: Internal error, configuration is null");
                    return;
                }
                if( l.log.IsDebugEnabled)
                {
                    l.log.DebugFormat("NoahCfgJsonAccesslayer.WriteConfiguration: Saving configuration");
                }

                // Serializing before touching the file means a serialization failure leaves the
                // existing file unchanged.
                string jsonString = JsonConvert.SerializeObject(configuration, Formatting.Indented);
                // The file is normally created by the constructor, so its absence here is only
                // warned about; the directory helper runs first and WriteAllText then creates the
                // file.
                if( File.Exists(ConfigurationFilePath) == false)
                {
                    Util.CreateDirectoryAccessSysAdm(ConfigurationFilePath);
                    l.log.WarnFormat("NoahCfgJsonAccesslayer.WriteConfiguration: Suspicious that file {0} do not exists", ConfigurationFilePath);
                }
                File.WriteAllText(ConfigurationFilePath, jsonString);
            }
            catch(Exception e)
            {
                l.log.ErrorFormat("NoahCfgJsonAccesslayer.WriteConfiguration: Exception {0}", e);
                throw;
            }
        }

        /// <summary>
        /// error true: the in-memory graph is replaced by the file contents, discarding what the
        /// failed call changed; error false: the current graph is saved. Callers set error in their
        /// catch before rethrowing, so the finally block sees the right value.
        /// </summary>
        void UpdateConfiguration( bool error)
        {
            if(error)
            {
                Configuration = ReadConfiguration();
            }
            else
            {
                WriteConfiguration(Configuration);
            }
        }

        /// <summary>
        /// Post-increment returns the current counter and advances it, e.g. NextID 5 returns 5 and
        /// leaves 6. The counter lives in the graph, so it is saved with the next write and IDs
        /// keep rising across restarts.
        /// </summary>
        int GetID()
        {
            return Configuration.NextID++;
        }

        #region IDisposable Implementation

        /// <summary>
        /// With disposing true the graph is saved one last time and the reference dropped; with
        /// disposing false only the flag is set.
        /// </summary>
        protected virtual void InternalDispose(bool disposing)
        {
            if( l.log.IsDebugEnabled)
            {
                l.log.DebugFormat("NoahCfgJsonAccesslayer.InternalDispose: Disposed {0}", Disposed);
            }
            if (Disposed)
                return;

            if (disposing)
            {
                // Saving before clearing the field is required, since WriteConfiguration given
                // null writes nothing.
                WriteConfiguration(Configuration);
                Configuration = null;
            }

            Disposed = true;
        }

        public void Dispose()
        {
            this.InternalDispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Interface implementation
        public void DatabaseUpdaterCheck()
        {
        }

        /// <summary>
        /// Returns the Version read from the file, or the value stamped when the file was first
        /// created.
        /// </summary>
        public int GetVersionNo()
        {
            return Configuration.Version;
        }

        public void UpdateVersionNo(int NewNo)
        {
            //No implemented
        }
        /// <summary>
        /// Removes every ConfigTable record matching all three keys; zero matches is not an error
        /// and the file is still rewritten.
        /// </summary>
        public void DeleteConfigurationData(string dataType, int key1, int key2)
        {
            bool error = false;
            try
            {
                int deletedRecs = Configuration.ConfigTables.RemoveAll(x => x.DataType == dataType && x.key1 == key1 && x.key2 == key2);
                if (l.log.IsDebugEnabled)
                {
                    l.log.DebugFormat(string.Format("NoahCfgJsonAccesslayer.DeleteConfigurationData: dataType {0}, key1 {1}, key2 {2}, removedRecs {3}", dataType, key1, key2, deletedRecs));
                }
                // The return inside try still runs the finally block, so the file is written
                // before control reaches the caller.
                return;
            }
            catch (Exception e)
            {
                l.log.ErrorFormat(string.Format("NoahCfgJsonAccesslayer.DeleteConfigurationData (1): dataType {0}, key1 {1}, key2 {2}, Exception: {3}", dataType, key1, key2, e), e);
                // Set before the rethrow so the finally block reloads from disk instead of saving
                // a partly changed graph.
                error = true;
                throw;
            }
            finally
            {
                UpdateConfiguration(error);
            }
        }

        /// <summary>
        /// Removes every CfgValues record with this scope, including duplicates added by
        /// PutConfigurationdataByScope.
        /// </summary>
        public void DeleteConfigurationData(string scope)
        {
            bool error = false;
            try
            {
                int deletedRecs = Configuration.CfgValues.RemoveAll(x => x.Scope == scope);
                if (l.log.IsDebugEnabled)
                {
                    l.log.DebugFormat(string.Format("NoahCfgJsonAccesslayer.DeleteConfigurationData (1): scope {0}, removedRecs {1}", scope, deletedRecs));
                }
                return;
            }
            catch (Exception e)
            {
                l.log.ErrorFormat(string.Format("NoahCfgJsonAccesslayer.DeleteConfigurationData (2): scope {0}, Exception: {1}", scope, e));
                error = true;
                throw;
            }
            finally
            {
                UpdateConfiguration(error);
            }
        }
        /// <summary>
        /// Delete the record specified by the id
        /// </summary>
        /// <param name="id">The ID</param>
        public void DeleteConfigurationDatabyId(int id)
        {
            bool error = false;
            try
            {
                // RemoveAll drops every record carrying this ID; the method reports no count, so a
                // missing ID is silent apart from the file being rewritten.
                Configuration.CfgValues.RemoveAll(x => x.ID == id);
                return;
            }
            catch (Exception e)
            {
                l.log.ErrorFormat(string.Format("NoahCfgJsonAccesslayer.DeleteConfigurationDatabyId: id {0}, Exception {1}", id, e));
                error = true;
                throw;
            }
            finally
            {
                UpdateConfiguration(error);
            }
        }
        /// <summary>
        /// Gets a configuration scope
        /// </summary>
        /// <param name="scope"></param>
        /// <param name="scopeValues"></param>
        public void GetConfigurationData(string scope, out byte[] scopeValues)
        {
            try
            {
                // Stays null when no record has the scope, which is how callers detect absence.
                scopeValues = null;
                List<byte[]> scopeValuesList;
                List<int> ids;
                List<DateTime> lastModsList;
                // The list is null when nothing matches.
                GetAllConfigurationDataByScope(scope, out scopeValuesList, out ids, out lastModsList);
                if( scopeValuesList != null && scopeValuesList.Count > 0)
                {
                    if( scopeValuesList.Count > 1)
                    {
                        l.log.WarnFormat(string.Format("NoahCfgJsonAccesslayer.GetConfigurationData: {0}, records returned {1} which is suspicious, the first records is returned ", scope, scopeValuesList.Count));
                    }
                    // First means first in list order, i.e. the order records were loaded from the
                    // file or appended.
                    scopeValues = scopeValuesList[0];
                }
            }
            catch (Exception e)
            {
                l.log.ErrorFormat(string.Format("NoahCfgJsonAccesslayer.GetConfigurationData: scope {0}, Exception {1}", scope, e));
                throw;
            }
        }
        /// <summary>
        /// Gets a specific configuration data
        /// </summary>
        /// <param name="dataType">The daat type</param>
        /// <param name="key1">The key1</param>
        /// <param name="key2">The key2</param>
        /// <param name="data">The data</param>
        public void GetConfigurationData(string dataType, int key1, int key2, out byte[] data)
        {
            try
            {
                // Null signals no match; on a match the returned array is the same one held in the
                // graph, not a copy.
                data = null;
                List<ConfigTable> configTables =  Configuration.ConfigTables.FindAll(x => x.DataType == dataType && x.key1 == key1 && x.key2 == key2);
                if(configTables.Count != 0)
                {
                    // More than one match can only come from a file that already held duplicates,
                    // since PutConfigurationData with keys updates an existing record rather than
                    // adding.
                    if( configTables.Count != 1)
                    {
                        l.log.WarnFormat(string.Format("NoahCfgJsonAccesslayer.GetConfigurationData: dataType {0}, key1 {1}, key2 {2} returned records {3} which is suspicious, first record is returned", dataType, key1, key2, configTables.Count));
                    }
                    else
                    {
                        l.log.DebugFormat(string.Format("NoahCfgJsonAccesslayer.GetConfigurationData: dataType {0}, key1 {1}, key2 {2} returned {3} record ", dataType, key1, key2, configTables.Count));
                    }
                    data = configTables[0].Data;
                }
                else if (l.log.IsDebugEnabled)
                {
                    l.log.DebugFormat(string.Format("NoahCfgJsonAccesslayer.GetConfigurationData: dataType {0}, key1 {1}, key2 {2}, returned 0 records", dataType, key1, key2));
                }
                return;
            }
            catch (Exception e)
            {
                l.log.ErrorFormat(string.Format("NoahCfgJsonAccesslayer.GetConfigurationData: dataType {0}, key1 {1}, key2 {2}, Exception {3}", dataType, key1, key2, e));
                throw;
            }
        }

        /// <summary>
        /// Returns three index-aligned lists, e.g. two records of one scope with IDs 3 and 7 give
        /// ids [3, 7] and the values and dates at the same positions. When nothing matches all
        /// three stay null rather than empty.
        /// </summary>
        public void GetAllConfigurationDataByScope(string scope, out List<byte[]> scopeValues, out List<int> ids, out List<DateTime> lastMods)
        {
            scopeValues = null;
            ids = null;
            lastMods = null;
            try
            {
                List<CfgValues> cfgValues = Configuration.CfgValues.FindAll(x => x.Scope == scope);
                if (l.log.IsDebugEnabled)
                {
                    l.log.DebugFormat(string.Format("NoahCfgJsonAccesslayer.GetAllConfigurationDataByScope: scope {0}, records {1}", scope, cfgValues.Count));
                }
                // Lists are allocated only on a match, which is what makes the no-match result
                // null.
                if (cfgValues.Count != 0)
                {
                    scopeValues = new List<byte[]>();
                    ids = new List<int>();
                    lastMods = new List<DateTime>();
                    foreach ( CfgValues cfg in cfgValues)
                    {
                        scopeValues.Add(cfg.ScopeValue);
                        ids.Add(cfg.ID);
                        lastMods.Add(cfg.LastModificationDate);
                    } 
                }
                return;
            }
            catch (Exception e)
            {
                l.log.ErrorFormat(string.Format("NoahCfgJsonAccesslayer.GetAllConfigurationDataByScope: scope {0}, Exception {1}", scope, e));
                throw;
            }
        }

        /// <summary>
        /// Counts records with the given scope in memory; the count exceeds 1 only when records
        /// were appended with PutConfigurationdataByScope or loaded that way.
        /// </summary>
        public int GetScopeCount(string scope)
        {
            int count = 0;
            try
            {
                List<CfgValues> cfgValues = Configuration.CfgValues;
                count = cfgValues.Count(x => x.Scope == scope);
                if (l.log.IsDebugEnabled)
                {
                    l.log.DebugFormat(string.Format("NoahCfgJsonAccesslayer.GetScopeCount: scope {0}, count {1}", scope, count));
                }
                return count;
            }
            catch (Exception e)
            {
                l.log.ErrorFormat(string.Format("NoahCfgJsonAccesslayer.GetScopeCount: scope {0}, Exception {1}", scope, e));
                throw;
            }
        }
        /// <summary>
        /// Updates the configuration data by ID
        /// </summary>
        /// <param name="id">The ID of the record</param>
        /// <param name="scopeValues">The serialized scope</param>
        /// <returns>1 if the record was updated, otherwise 0</returns>
        public int UpdateConfigurrationDataById(int id, byte[] scopeValues)
        {
            // Changes only the first record with the ID and returns 1, or returns 0 when none
            // matched; the file is rewritten in both cases.
            int RecsUpdated = 0;
            bool error = false;
            try
            {
                foreach(CfgValues cfgValues in Configuration.CfgValues)
                {
                    if( cfgValues.ID == id)
                    {
                         cfgValues.ScopeValue = scopeValues;
                         cfgValues.LastModificationDate = DateTime.Now;
                        RecsUpdated = 1;
                        break;
                    }
                }

                // The return value is fixed here, and the finally block then logs it and saves the
                // graph before the caller receives it.
                return RecsUpdated;
            }
            catch (Exception e)
            {
                l.log.ErrorFormat("NoahCfgJsonAccesslayer.UpdateConfigurrationDataById: id {0}, Exception {1}", id, e);
                error = true;
                throw;
            }
            finally
            {
                if (l.log.IsDebugEnabled)
                {
                    l.log.DebugFormat("NoahCfgJsonAccesslayer.UpdateConfigurrationDataById: id {0}, rows updated {1}", id, RecsUpdated);
                }
                UpdateConfiguration(error);
            }
        }

        /// <summary>
        /// Puts the configuration data
        /// </summary>
        /// <param name="scope">The scope</param>
        /// <param name="scopeValues">The serialized values</param>
        public void PutConfigurationData(string scope, byte[] scopeValues)
        {
            // Upsert by scope: the first record with the scope gets the new value and timestamp;
            // otherwise a record is appended with an ID from GetID, e.g. NextID 4 gives the new
            // record ID 4 and leaves NextID at 5.
            bool RecordUpdated = false;
            bool error = false;
            try
            {
                foreach (CfgValues cfgValues in Configuration.CfgValues)
                {
                    if (cfgValues.Scope == scope)
                    {
                        cfgValues.ScopeValue = scopeValues;
                        cfgValues.LastModificationDate = DateTime.Now; 
                        RecordUpdated = true;
                        break;
                    }
                }
                // GetID is called only on this path, so updating an existing scope never consumes
                // an ID.
                if( !RecordUpdated)
                {
                    Configuration.CfgValues.Add(new CfgValues() { ID = GetID(), LastModificationDate = DateTime.Now, Scope = scope, ScopeValue = scopeValues });
                }

                return;
            }
            catch (Exception e)
            {
                l.log.ErrorFormat("NoahCfgJsonAccesslayer.UpdateConfigurrationDataById: scope {0}, Exception {1}", scope, e);
                error = true;
                throw;
            }
            finally
            {
                l.log.DebugFormat("NoahCfgJsonAccesslayer.UpdateConfigurrationDataById: scope {0}, rows updated 1", scope);

                UpdateConfiguration(error);
            }
        }

        /// <summary>
        /// Always appends, even when the scope already exists, so several records may share one
        /// scope; these are what GetAllConfigurationDataByScope returns as a group and what
        /// GetConfigurationData(scope) warns about.
        /// </summary>
        public void PutConfigurationdataByScope(string scope, byte[] scopeValue)
        {
            bool error = false;
            try
            {
                l.log.DebugFormat("NoahCfgJsonAccesslayer.PutConfigurationdataByScope: Scope {0}, add record", scope);
                // The new record takes its ID from GetID; the advanced NextID is saved by the
                // finally block together with the record.
                Configuration.CfgValues.Add(new CfgValues() { ID = GetID(), LastModificationDate = DateTime.Now, Scope = scope, ScopeValue = scopeValue });
                return;
            }
            catch (Exception e)
            {
                error = true;
                l.log.ErrorFormat("NoahCfgJsonAccesslayer.PutConfigurationdataByScope: scope {0}, Exception {1}", scope, e);
                throw;
            }
            finally
            {
                UpdateConfiguration(error);
            }
        }
        /// <summary>
        /// Puts the configuration data
        /// </summary>
        /// <param name="dataType">The data  type</param>
        /// <param name="key1">The first key</param>
        /// <param name="key2">The second key</param>
        /// <param name="data">The serialized data</param>
        public void PutConfigurationData(string dataType, int key1, int key2, byte[] data)
        {
            // Upsert on the triple dataType, key1, key2: Find returns the first match, which is
            // updated in place, otherwise a new record is appended. ConfigTable records carry no
            // ID, so GetID is not involved.
            bool error = false;
            string message = "added";
            try
            {
                ConfigTable cfgTable = Configuration.ConfigTables.Find(x => x.DataType == dataType && x.key1 == key1 && x.key2 == key2);
                if (cfgTable == null)
                {
                    Configuration.ConfigTables.Add(new ConfigTable() { DataType = dataType, Data = data, key1 = key1, key2 = key2, LastModificationDate = DateTime.Now });
                }
                else
                {
                    cfgTable.Data = data;
                    cfgTable.LastModificationDate = DateTime.Now;
                    message = "updated";
                }
                l.log.DebugFormat(string.Format("NoahCfgJsonAccesslayer.PutConfigurationData: dataType {0}, key1 {1}, key2 {2}: record {3}", dataType, key1, key2, message));
                return;
            }
            catch (Exception e)
            {
                l.log.ErrorFormat(string.Format("NoahCfgJsonAccesslayer.PutConfigurationData: dataType {0}, key1 {1}, key2 {2}, Exception {3}", dataType, key1, key2, e));
                error = true;
                throw;
            }
            finally
            {
                UpdateConfiguration(error);
            }

        }
        /// <summary>
        /// Gets the count of records found configuration database
        /// </summary>
        /// <param name="dataType">The data type to look up</param>
        /// <param name="key1">key 1</param>
        /// <param name="key2">key 2</param>
        /// <returns></returns>
        public int GetCount(string dataType, int key1, int key2)
        {
            // Reads memory only, with no logging or error handling; the result is 0 or 1 unless
            // the file was loaded with duplicates.
            return Configuration.ConfigTables.Count(x => x.DataType == dataType && x.key1 == key1 && x.key2 == key2);
        }

        public void CreateDatabase()
        {
        }
        public void GetScopes(out string[] scopes)
        {
            try
            {
                // One entry per record, in list order, so a scope stored several times appears
                // that many times.
                scopes = Configuration.CfgValues.Select(x => x.Scope).ToArray();
                if (l.log.IsDebugEnabled)
                {
                    l.log.DebugFormat("NoahCfgJsonAccesslayer.GetScopes: No of scopes {0}", scopes.Length);
                }
            }
            catch (Exception e)
            {
                l.log.ErrorFormat("NoahCfgJsonAccesslayer.GetScopes: Exception: {0}", e);
                throw;
            }
        }
        public object DbRepair(object o)
        {
            return null;
        }
        /// <summary>
        /// Copies the configuration file into destPath, created when missing, under its own name.
        /// </summary>
        public bool CreateBackUp( string destPath)
        {
            try
            {
                // CreateDirectory does nothing when the folder exists, and File.Copy with true
                // overwrites an earlier backup of the same name.
                Directory.CreateDirectory(destPath);
                // The copy is taken from disk, so it holds the state of the last successful write
                // rather than the in-memory graph.
                File.Copy(ConfigurationFilePath, Path.Combine(destPath, Path.GetFileName(ConfigurationFilePath)), true);
            }
            catch (Exception e)
            {
                l.log.ErrorFormat("NoahCfgJsonAccesslayer.CreateBackUp: destPath {0}, Exception {1}", destPath, e);
                throw;
            }
            // Reached only when the copy succeeded; failures are rethrown, so the method never
            // returns false.
            return true;
        }

        /// <summary>
        /// Copies the configuration file that CreateBackUp left in the folder restorePath over the
        /// live one and reads it into memory.
        /// </summary>
        public bool DbRestore(string restorePath)
        {
            try
            {
                // The live file is overwritten before reading, so if ReadConfiguration then
                // throws, disk holds the restored file while memory still holds the previous
                // graph.
                File.Copy(Path.Combine(restorePath, Path.GetFileName(ConfigurationFilePath)), ConfigurationFilePath, true);
                // Reloading makes later saves start from the restored data instead of writing the
                // old graph back over it.
                Configuration = ReadConfiguration();
            }
            catch (Exception e)
            {
                l.log.ErrorFormat("NoahCfgJsonAccesslayer.DbRestore: restorePath {0}, Exception {1}", restorePath, e);
                throw;
            }
            return true;
        }

        public object SetTotalTimeSecondaryAsync(object data)
        {
            return null;
        }

        public object RemoveTotalSecondaryTime()
        {
            return null;
        }

        public object GetTotalTimeSecondarySet()
        {
            return null;
        }

        public bool IsTimeRunningSecondary()
        {
            return false;
        }
        /// <summary>
        /// Returns index-aligned scope and value lists covering every record in list order; unlike
        /// GetAllConfigurationDataByScope, an empty store gives empty lists, not null, and IDs and
        /// dates are left out.
        /// </summary>
        public void GetCfgTableValues(out List<string> scopes, out List<byte[]> scopeValues)
        {
            scopes = new List<string>();
            scopeValues = new List<byte[]>();
            for( int i = 0; i < Configuration.CfgValues.Count;i++)
            {
                scopes.Add(Configuration.CfgValues[i].Scope);
                scopeValues.Add( Configuration.CfgValues[i].ScopeValue);
            }
        }
        /// <summary>
        /// Four index-aligned lists, one entry per ConfigTable record in list order, so position i
        /// in each list describes the same record; empty lists when there are no records.
        /// </summary>
        public void GetConfigTableValues(out List<string> dataTypes, out List<int> keys1, out List<int> keys2, out List<byte[]> data)
        {
            dataTypes = new List<string>();
            keys1 = new List<int>();
            keys2 = new List<int>();
            data = new List<byte[]>();
            for (int i = 0; i < Configuration.ConfigTables.Count; i++)
            {
                dataTypes.Add(Configuration.ConfigTables[i].DataType);
                keys1.Add(Configuration.ConfigTables[i].key1);
                keys2.Add(Configuration.ConfigTables[i].key2);
                data.Add(Configuration.ConfigTables[i].Data);
            }
        }
        #endregion
    }
}
