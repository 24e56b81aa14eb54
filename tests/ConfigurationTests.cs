/*
 * Runs NoahCfgDatabaseIF end to end against the store on disk, which is the JSON file in
 * ServerSettings' StgPath. An old SQL Server Compact file is built only to test the one-time move.
 * Most tests get an instance from Open and use the public methods, or HandleNoahEngineDataObject
 * through Run. Some reach private static state by reflection (the cached JSON store, the
 * constructor's mutex, the finalizer) to act like a new process or an abandoned instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CoreUtil;
using NoahCfgDatabaseInterface;
using NoahDataInterfaces;
using NoahDataInterfacesExt;
using NOAHErrorLib;
using Xunit;

// NoahCfgDatabaseIF works on process-wide singletons and a mutex: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The configuration jobs, through NoahCfgDatabaseIF as the program calls it. Each test uses
    /// scopes of its own and clears them first, since the store outlives a test run.
    /// </summary>
    public class ConfigurationTests
    {
        /// <summary>
        /// The same path as CoreHelper.Utils.ConfigurationFilePath, so the tests read the file the
        /// store is written to.
        /// </summary>
        private static readonly string ConfigurationFile = Path.Combine(ServerSettings.Instance.StgPath, "NoahCfgDatabase.json");

        /// <summary>
        /// With no scopes the instance is returned as constructed; the caller owns it and disposes
        /// it through using.
        /// </summary>
        private static NoahCfgDatabaseIF Open(params string[] scopes)
        {
            var cfgDatabase = new NoahCfgDatabaseIF();
            foreach (string scope in scopes)
                cfgDatabase.DeleteConfigurationData(scope);
            return cfgDatabase;
        }

        /// <summary>
        /// Single throws unless the scope holds exactly one property, so each use also checks that
        /// no stray property is left. For a scope with no data, GetConfigurationData gives null
        /// (see the engine test), and Single then throws ArgumentNullException.
        /// </summary>
        private static string ValueOf(NoahCfgDatabaseIF cfgDatabase, string scope)
        {
            return cfgDatabase.GetConfigurationData(scope).Single().Value;
        }

        /// <summary>
        /// Checks three things about construction: it creates the JSON file when none exists, a
        /// later construction reads that unchanged file and takes a put, and constructions wait for
        /// each other on the static mutex.
        /// </summary>
        [Fact]
        public void StartCreatesTheFileAndPutsLandInItAtOnce()
        {
            // A new process: no JSON store in memory and no file on disk.
            File.Delete(ConfigurationFile);
            // Setting the JSON layer's private static _Instance to null drops the cached store, so
            // the next constructor starts as in a new process. If the field name stops matching,
            // GetField gives null and SetValue throws.
            FieldInfo storeInstance = typeof(NoahCfgDatabaseIF).Assembly.GetType("NoahCfgDatabaseInterface.NoahCfgJsonAccesslayer")
                .GetField("_Instance", BindingFlags.NonPublic | BindingFlags.Static);
            storeInstance.SetValue(null, null);

            // The assertion runs inside the using, so the file must already exist right after
            // construction, before Dispose.
            using (var cfgDatabase = new NoahCfgDatabaseIF())
                Assert.True(File.Exists(ConfigurationFile));

            // The next process, before any change was made, finds a readable store.
            storeInstance.SetValue(null, null);
            using (var cfgDatabase = new NoahCfgDatabaseIF())
            {
                cfgDatabase.PutConfigurationData("TestsStart", "Colour", "blue");
                // Reads the file text, not only memory: the put must already be written to disk.
                Assert.Contains("\"TestsStart\"", File.ReadAllText(ConfigurationFile));
                Assert.Equal("blue", ValueOf(cfgDatabase, "TestsStart"));
            }

            // A construction on another thread waits for the one in progress, then goes on.
            var constructing = (Mutex)typeof(NoahCfgDatabaseIF).GetField("_MutexCTOR", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // The test thread holds the constructor's mutex, so the constructor on the task must
            // block, and Wait(500) returning false shows it is still waiting. The release must
            // come from this same thread, since only the owning thread can release a Mutex.
            constructing.WaitOne();
            Task second = Task.Run(() => new NoahCfgDatabaseIF().Dispose());
            Assert.False(second.Wait(500));
            constructing.ReleaseMutex();
            // Once the mutex is released the blocked constructor goes on; an exception in it would
            // come out here as an AggregateException.
            second.Wait();
        }

        /// <summary>
        /// Builds an old-style database by hand, then checks that construction copies its CfgValues
        /// and ConfigTable rows into the store and sets CfgDatabaseMigrated.
        /// </summary>
        [Fact]
        public void OldDatabaseIsMovedOnce()
        {
            // The same file name as the Settings default NOAHCfgDatabase.sdf.
            string sdf = Path.Combine(ServerSettings.Instance.StgPath, "NOAHCfgDatabase.sdf");
            string connectionString = string.Format("Data Source='{0}'", sdf);
            string[] moved = { "TestsMoveA", "TestsMoveB" };
            File.Delete(sdf);
            // Removes from the JSON store the two scopes and the keyed entry TestsMove/3/4, so any
            // value found later can only have come from the move.
            using (var cfgDatabase = Open(moved))
                cfgDatabase.DeleteConfigurationData("TestsMove", 3, 4);
            new SqlCeEngine(connectionString).CreateDatabase();
            using (var connection = new SqlCeConnection(connectionString))
            {
                connection.Open();
                string[] sql =
                {
                    "CREATE TABLE CfgValues (ID int, Scope nvarchar(100), ScopeValues image, LastModificationDate datetime)",
                    "CREATE TABLE ConfigTable (DataType nvarchar(100), Key1 int, Key2 int, Data image, LastModificationDate datetime)",
                    "CREATE TABLE Version (Version int NOT NULL, Description_ nvarchar(64), ClientVersion int NOT NULL DEFAULT 1)",
                    "INSERT INTO Version (Version, Description_) VALUES (402, 'old installation')",
                };
                foreach (string query in sql)
                    using (var cmd = new SqlCeCommand(query, connection))
                        cmd.ExecuteNonQuery();
                // Ids run 1 and 2, and each row's value is the UTF-8 bytes of its own scope name,
                // so the read-back can compare a value with its scope.
                for (int id = 1; id <= moved.Length; id++)
                    using (var cmd = new SqlCeCommand("INSERT INTO CfgValues (ID, Scope, ScopeValues, LastModificationDate) VALUES (@id, @scope, @values, @date)", connection))
                    {
                        cmd.Parameters.Add("@id", SqlDbType.Int).Value = id;
                        cmd.Parameters.Add("@scope", SqlDbType.NVarChar).Value = moved[id - 1];
                        cmd.Parameters.Add("@values", SqlDbType.Image).Value = Encoding.UTF8.GetBytes(moved[id - 1]);
                        cmd.Parameters.Add("@date", SqlDbType.DateTime).Value = DateTime.Now;
                        cmd.ExecuteNonQuery();
                    }
                using (var cmd = new SqlCeCommand("INSERT INTO ConfigTable (DataType, Key1, Key2, Data, LastModificationDate) VALUES ('TestsMove', 3, 4, @data, @date)", connection))
                {
                    cmd.Parameters.Add("@data", SqlDbType.Image).Value = new byte[] { 7, 8 };
                    cmd.Parameters.Add("@date", SqlDbType.DateTime).Value = DateTime.Now;
                    cmd.ExecuteNonQuery();
                }
            }

            try
            {
                // Clearing the flag makes the constructor look at the old file again; the finally
                // sets it back, so the rest of the run sees the store as already moved.
                ServerSettings.Instance.CfgDatabaseMigrated = false;
                // Constructing twice proves the move happens only once. Had the rows been copied
                // again, each scope would hold two records and Single would throw at the
                // read-back.
                for (int construction = 0; construction < 2; construction++)
                {
                    using (var cfgDatabase = new NoahCfgDatabaseIF())
                    {
                        Assert.True(ServerSettings.Instance.CfgDatabaseMigrated);
                        foreach (string scope in moved)
                        {
                            CfgScopeValues records;
                            cfgDatabase.GetAllConfigurationDataByScope(scope, out records);
                            Assert.Equal(scope, Encoding.UTF8.GetString(records.Values.Single()));
                        }
                        byte[] data;
                        cfgDatabase.GetConfigurationData("TestsMove", 3, 4, out data);
                        Assert.Equal(new byte[] { 7, 8 }, data);
                    }
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the next run starts with no old file.
                File.Delete(sdf);
                ServerSettings.Instance.CfgDatabaseMigrated = true;
            }
        }

        /// <summary>
        /// Covers property puts in one scope: a repeated property is updated, a null scope is
        /// rejected.
        /// </summary>
        [Fact]
        public void ScopePropertiesArePutUpdatedAndRead()
        {
            using (var cfgDatabase = Open("TestsProperties"))
            {
                cfgDatabase.PutConfigurationData("TestsProperties", "Colour", "blue");
                cfgDatabase.PutConfigurationData("TestsProperties", "Size", "1");
                cfgDatabase.PutConfigurationData("TestsProperties", "Colour", "red");

                CfgProperty[] properties = cfgDatabase.GetConfigurationData("TestsProperties");

                // Colour was put twice but appears once, as red, so a second put of the same
                // property replaces its value instead of adding an entry.
                Assert.Equal(new[] { "Colour=red", "Size=1" }, properties.Select(p => p.Property + "=" + p.Value));
                // A null scope gives NoahDatabaseException rather than a null result.
                Assert.Throws<NoahDatabaseException>(() => cfgDatabase.GetConfigurationData(null));
            }
        }

        [Fact]
        public void WholeScopeValuesArePutReadAndDeleted()
        {
            using (var cfgDatabase = Open("TestsBytes"))
            {
                byte[] values;
                cfgDatabase.PutConfigurationData("TestsBytes", new byte[] { 1, 2, 3 });
                cfgDatabase.GetConfigurationData("TestsBytes", out values);
                Assert.Equal(new byte[] { 1, 2, 3 }, values);

                cfgDatabase.DeleteConfigurationData("TestsBytes");
                cfgDatabase.GetConfigurationData("TestsBytes", out values);
                // After the delete the whole-scope read gives a null array, not an empty one.
                Assert.Null(values);
            }
        }

        [Fact]
        public void ScopeRecordsAreAddedUpdatedAndDeletedById()
        {
            using (var cfgDatabase = Open("TestsRecords"))
            {
                // The lower bound is one second before the puts, so a stored time rounded down to
                // a whole second still falls in range.
                DateTime before = DateTime.Now.AddSeconds(-1);
                cfgDatabase.PutConfigurationdataByScope("TestsRecords", new byte[] { 1 });
                cfgDatabase.PutConfigurationdataByScope("TestsRecords", new byte[] { 2 });

                CfgScopeValues records;
                cfgDatabase.GetAllConfigurationDataByScope("TestsRecords", out records);
                // Two puts to one scope make two records rather than a replacement, read back in
                // put order with different ids.
                Assert.Equal(new[] { new byte[] { 1 }, new byte[] { 2 } }, records.Values);
                Assert.Equal(2, records.Ids.Distinct().Count());
                Assert.All(records.Dates, date => Assert.InRange(date, before, DateTime.Now));

                // Update and delete go by id alone, so both ids come from the first read.
                // Afterwards only the updated record is left, holding {3}.
                cfgDatabase.UpdateConfigurrationDataById(records.Ids[0], new byte[] { 3 });
                cfgDatabase.DeleteConfigurationDatabyId(records.Ids[1]);
                cfgDatabase.GetAllConfigurationDataByScope("TestsRecords", out records);
                Assert.Equal(new[] { new byte[] { 3 } }, records.Values);
            }
        }

        /// <summary>
        /// Entries with the same data type and Key1 but a different Key2 are separate: deleting 1/2
        /// leaves 1/3. The test deletes 1/3 itself, because Open clears only scopes.
        /// </summary>
        [Fact]
        public void KeyedDataIsPutReadAndDeleted()
        {
            using (var cfgDatabase = Open())
            {
                byte[] data;
                cfgDatabase.PutConfigurationData("TestsKeyed", 1, 2, new byte[] { 9 });
                cfgDatabase.PutConfigurationData("TestsKeyed", 1, 3, new byte[] { 8 });
                cfgDatabase.GetConfigurationData("TestsKeyed", 1, 2, out data);
                Assert.Equal(new byte[] { 9 }, data);

                cfgDatabase.DeleteConfigurationData("TestsKeyed", 1, 2);
                cfgDatabase.GetConfigurationData("TestsKeyed", 1, 2, out data);
                Assert.Null(data);
                cfgDatabase.GetConfigurationData("TestsKeyed", 1, 3, out data);
                Assert.Equal(new byte[] { 8 }, data);
                cfgDatabase.DeleteConfigurationData("TestsKeyed", 1, 3);

                // A null data type gives Noah_E_NullArgumentPassedException, a different type from
                // the NoahDatabaseException for a null scope.
                Assert.Throws<Noah_E_NullArgumentPassedException>(() => cfgDatabase.PutConfigurationData(null, 1, 2, new byte[0]));
            }
        }

        [Fact]
        public void ScopesAndModulesToUpdate()
        {
            // Each module gets four scopes of one property each; their scope names are cleared
            // first through Open.
            string[] modules = { "TestsModA", "TestsModB", "TestsModC", "TestsModD" };
            string[] parts = { "_ProductName", "_FileName", "_BuildNumber", "_NewVersion" };
            using (var cfgDatabase = Open(modules.SelectMany(m => parts.Select(p => m + p)).ToArray()))
            {
                foreach (string module in modules)
                {
                    cfgDatabase.PutConfigurationData(module + "_ProductName", "ProductName", module);
                    cfgDatabase.PutConfigurationData(module + "_FileName", "FileName", module + ".exe");
                    // D's build 4.10.0 against an installed 4.9.99 needs the parts compared as
                    // numbers, because as text "4.10.0" sorts before "4.9.99".
                    cfgDatabase.PutConfigurationData(module + "_BuildNumber", "BuildNumber", module == "TestsModD" ? "4.10.0" : "4.2.3");
                    cfgDatabase.PutConfigurationData(module + "_NewVersion", "NewVersion", "4.2.3");
                }
                string[] scopes;
                // GetScopes lists every scope in the store, so the test only looks for one of its
                // own.
                cfgDatabase.GetScopes(out scopes);
                Assert.Contains("TestsModA_NewVersion", scopes);

                // A is not installed, B and D are installed in an older build, C in the same build.
                Noah4Module[] installed =
                {
                    new Noah4Module { Name = "TestsModB", FileName = "TestsModB.exe", BuildNo = "4.2.2" },
                    new Noah4Module { Name = "TestsModC", FileName = "TestsModC.exe", BuildNo = "4.2.3" },
                    new Noah4Module { Name = "TestsModD", FileName = "TestsModD.exe", BuildNo = "4.9.99" },
                };
                // The expected result shows the BuildNumber scope is the one compared, not
                // NewVersion. NewVersion is 4.2.3 for all, and D at 4.9.99 is newer than that, yet
                // D is expected in the list.
                Noah4Module[] toUpdate = cfgDatabase.GetUnInstalledModulesDef(installed);

                // Where(modules.Contains) drops other modules found in the shared store, and
                // OrderBy keeps the check free of the order the method returns them in.
                Assert.Equal(new[] { "TestsModA", "TestsModB", "TestsModD" }, toUpdate.Select(m => m.Name).Where(modules.Contains).OrderBy(n => n));
            }
        }

        [Fact]
        public void WebServiceIntegrationIsToggled()
        {
            using (var cfgDatabase = Open())
            {
                // Sets true and then false, so both directions are checked and the flag is left
                // false.
                cfgDatabase.ToggelWebServiceIntegration(true);
                Assert.True(cfgDatabase.LoadNoahwebIntegrationProcess());
                cfgDatabase.ToggelWebServiceIntegration(false);
                Assert.False(cfgDatabase.LoadNoahwebIntegrationProcess());
            }
        }

        [Fact]
        public void FirstDownloadCheckWritesTheDefaults()
        {
            // The nine scopes that a first download check fills; Open clears them so
            // CheckIfNoahDownloadStart finds none.
            string[] scopes =
            {
                "UseInternetUpdate_DownloadFolder", "UseInternetUpdate_UseInternetUpdate", "UseInternetUpdate_AutomaticDownload",
                "UseInternetUpdate_Email", "UseInternetUpdate_LocalHttpServerPath", "UseInternetUpdate_RemoteHttpServerPath",
                "LastNoahVersion_ProductName", "LastNoahVersion_FileName", "LastNoahVersion_RemoteUrl",
            };
            using (var cfgDatabase = Open(scopes))
            {
                // An instance that was never disposed is finalized while its download check fails.
                var forgotten = new NoahCfgDatabaseIF();
                // The scope holds one raw byte instead of properties while forgotten is finalized.
                cfgDatabase.PutConfigurationData("UseInternetUpdate_UseInternetUpdate", new byte[] { 1 });
                try
                {
                    // The protected Finalize is called through reflection. The test passes only if
                    // Invoke returns normally, so the failing check must not get out of Finalize.
                    typeof(NoahCfgDatabaseIF).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(forgotten, null);
                }
                finally
                {
                    // SuppressFinalize stops the garbage collector from running this finalizer
                    // again later. Deleting the byte value leaves the scope empty for
                    // CheckIfNoahDownloadStart below.
                    GC.SuppressFinalize(forgotten);
                    cfgDatabase.DeleteConfigurationData("UseInternetUpdate_UseInternetUpdate");
                }

                cfgDatabase.CheckIfNoahDownloadStart();

                Assert.All(scopes, scope => Assert.NotNull(cfgDatabase.GetConfigurationData(scope)));

                // The defaults are compared as text, so they are stored as "True" and "False" in
                // that casing, the form bool.ToString gives.
                Assert.Equal("True", ValueOf(cfgDatabase, "UseInternetUpdate_UseInternetUpdate"));
                Assert.Equal("False", ValueOf(cfgDatabase, "UseInternetUpdate_AutomaticDownload"));
                Assert.EndsWith("Noah4", ValueOf(cfgDatabase, "UseInternetUpdate_DownloadFolder"));
                Assert.Equal("Noah4", ValueOf(cfgDatabase, "LastNoahVersion_ProductName"));
                Assert.Equal("Setup.exe", ValueOf(cfgDatabase, "LastNoahVersion_FileName"));
            }
        }

        [Fact]
        public void BackUpAndRestoreBringTheOldValueBack()
        {
            // A new folder under the temp path for each run; the finally removes it with its
            // contents.
            string backupFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            try
            {
                using (var cfgDatabase = Open("TestsBackup"))
                {
                    cfgDatabase.PutConfigurationData("TestsBackup", "Colour", "blue");
                    // CREATEBACKUP takes the destination folder as Data, and the backup is
                    // expected as NoahCfgDatabase.json inside it.
                    object command = new Noah4EngineCommand { Command = Noah4EngineCommandEnum.CREATEBACKUP, Data = backupFolder };
                    cfgDatabase.HandleNoahEngineDataObject(ref command);
                    cfgDatabase.PutConfigurationData("TestsBackup", "Colour", "red");

                    // The restore goes to the instance that is still open, and the next read must
                    // see blue again instead of red.
                    cfgDatabase.DbRestore(Path.Combine(backupFolder, "NoahCfgDatabase.json"));

                    Assert.Equal("blue", ValueOf(cfgDatabase, "TestsBackup"));
                }
            }
            finally
            {
                Directory.Delete(backupFolder, true);
            }
        }

        /// <summary>
        /// The handler takes the object by ref and may replace it with its result. Run returns the
        /// variable after the call, which is null for commands that give nothing back.
        /// </summary>
        internal static object Run(NoahCfgDatabaseIF cfgDatabase, Noah4EngineCommandEnum command, object data)
        {
            object engineObject = new Noah4EngineCommand { Command = command, Data = data };
            cfgDatabase.HandleNoahEngineDataObject(ref engineObject);
            return engineObject;
        }

        [Fact]
        public void EngineCommandsForScopeValuesAndKeyedData()
        {
            using (var cfgDatabase = Open("TestsEngine"))
            {
                Assert.Null(Run(cfgDatabase, Noah4EngineCommandEnum.PUTSCOPEVALUES,
                    new Noah4ConfigurationDataByPropertyValue { Scope = "TestsEngine", Property = "Colour", Value = "blue" }));
                // GETSCOPEVALUES answers with an array of Noah4ConfigurationDataByPropertyValue,
                // one per property of the scope.
                var read = (Noah4ConfigurationDataByPropertyValue[])Run(cfgDatabase, Noah4EngineCommandEnum.GETSCOPEVALUES,
                    new Noah4ConfigurationDataByPropertyValue { Scope = "TestsEngine" });
                Assert.Equal("Colour=blue", read.Single().Property + "=" + read.Single().Value);

                Assert.Null(Run(cfgDatabase, Noah4EngineCommandEnum.DeleteConfigurationDataByScope,
                    new Noah4ConfigurationDataByPropertyValue { Scope = "TestsEngine" }));
                Assert.Null(cfgDatabase.GetConfigurationData("TestsEngine"));

                Assert.Null(Run(cfgDatabase, Noah4EngineCommandEnum.PutCfgConfigData,
                    new Noah4ConfigData { DataType = "TestsEngine", Key1 = 5, Key2 = 6, Data = new byte[] { 4 } }));
                // GetCfgConfigData answers with the stored byte array, and with null once the key
                // is deleted.
                Assert.Equal(new byte[] { 4 }, (byte[])Run(cfgDatabase, Noah4EngineCommandEnum.GetCfgConfigData,
                    new Noah4ConfigData { DataType = "TestsEngine", Key1 = 5, Key2 = 6 }));

                // The result of this delete is not checked, unlike the other puts and deletes.
                Run(cfgDatabase, Noah4EngineCommandEnum.DeleteConfigurationData, new Noah4ConfigData { DataType = "TestsEngine", Key1 = 5, Key2 = 6 });
                Assert.Null(Run(cfgDatabase, Noah4EngineCommandEnum.GetCfgConfigData,
                    new Noah4ConfigData { DataType = "TestsEngine", Key1 = 5, Key2 = 6 }));
            }
        }

        [Fact]
        public void EngineCommandsForScopeRecords()
        {
            using (var cfgDatabase = Open("TestsEngineRecords"))
            {
                // The null in the middle of the list is skipped: three values are sent, and two
                // records, {1} and {2}, come back. Ids and Dates may be null when putting.
                Assert.Null(Run(cfgDatabase, Noah4EngineCommandEnum.PutConfigurationdataByScope,
                    new CfgScopeValues("TestsEngineRecords", new List<byte[]> { new byte[] { 1 }, null, new byte[] { 2 } }, null, null)));
                var records = (CfgScopeValues)Run(cfgDatabase, Noah4EngineCommandEnum.GetAllConfigurationDataByScope,
                    new CfgScopeValues("TestsEngineRecords", null, null, null));
                Assert.Equal(new[] { new byte[] { 1 }, new byte[] { 2 } }, records.Values);

                // The record id goes in Noah4ConfigData.Key1 for an update, while the delete takes
                // the bare int as Data.
                Assert.Null(Run(cfgDatabase, Noah4EngineCommandEnum.UpdateConfigurrationDataById,
                    new Noah4ConfigData { Key1 = records.Ids[0], Data = new byte[] { 3 } }));
                Assert.Null(Run(cfgDatabase, Noah4EngineCommandEnum.DeleteConfigurationDatabyId, records.Ids[1]));
                records = (CfgScopeValues)Run(cfgDatabase, Noah4EngineCommandEnum.GetAllConfigurationDataByScope,
                    new CfgScopeValues("TestsEngineRecords", null, null, null));
                Assert.Equal(new[] { new byte[] { 3 } }, records.Values);
            }
        }

        [Fact]
        public void EngineCommandsThatTheSwitchPassesByLeaveTheObject()
        {
            using (var cfgDatabase = Open())
            {
                // The handler leaves these six commands alone.
                foreach (var command in new[] { Noah4EngineCommandEnum.GetMediaTypes, Noah4EngineCommandEnum.GETUPDATECONFIGTABLE,
                    Noah4EngineCommandEnum.PRINTTARGETVERSION, Noah4EngineCommandEnum.PUTUPDATECONFIGTABLE,
                    Noah4EngineCommandEnum.PUTUPDATESTATUS, Noah4EngineCommandEnum.PUTUPDATETARGET })
                {
                    object engineObject = new Noah4EngineCommand { Command = command, Data = "data" };
                    object sent = engineObject;
                    cfgDatabase.HandleNoahEngineDataObject(ref engineObject);
                    // Assert.Same checks that the very object sent comes back, not a copy or null.
                    Assert.Same(sent, engineObject);
                }
            }
        }
    }
}
