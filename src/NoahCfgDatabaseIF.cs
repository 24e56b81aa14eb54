/*
 * Wraps a configuration store behind INoah4CfgDatabase: a scope holds an XML document of Property
 * attributes, and a typed row is addressed by a data type plus two integer keys, both read and
 * written through the access layer in _NoahCfgAccesslayer. The constructor copies data once from
 * an older .sdf store when that file exists and ServerSettings has not marked it migrated. Stored
 * settings decide whether a Windows update service runs; CheckIfNoahDownloadStart,
 * CheckIfNoahDownloadStop and Dispose start or stop it on background threads.
 * HandleNoahEngineDataObject dispatches engine commands onto these methods and adds chunked file
 * transfer and system-update file handling; a job table tracks asynchronous delegate runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Configuration;
using System.Windows.Forms;
using System.Threading;
using System.ServiceProcess;
using System.Linq;
using System.Text;

using NoahDataInterfaces;
using NoahDataInterfacesExt;
using NoahSystemCS_SharedLib;

using NOAHErrorLib;
using Microsoft.Win32;
using System.Management;

using CommonUtil;
using CoreUtil;
using System.Xml;
using log4net;
using log4net.Core;
using Newtonsoft.Json;
using System.Reflection;

namespace NoahCfgDatabaseInterface
{
    /// <summary>
    /// Implements IDisposable so that disposing, or finalizing, re-reads the update setting and
    /// stops the update service when that setting is switched off.
    /// </summary>
    public class NoahCfgDatabaseIF : INoah4CfgDatabase, IDisposable
    {
        /// <summary>
        /// Assigned in the static constructor only after log4net has been configured, so every
        /// instance and every static helper logs through the same configured logger.
        /// </summary>
        private static readonly ILog log;

        private const string _NoahUpdateServiceName = "Noah4UpdateService";
        /// <summary>
        /// One ServiceController per instance, bound to the update service's name; the start and
        /// stop helpers, and the background threads they spawn, all query and drive the service
        /// through this object.
        /// </summary>
        private readonly ServiceController _sc = new ServiceController(_NoahUpdateServiceName);
        /// <summary>
        /// Evaluated when each instance is created, from the storage path in ServerSettings; the
        /// constructor only checks whether this older database file exists to decide whether
        /// migration is needed.
        /// </summary>
        private string CfgDatabasePath = Path.Combine(ServerSettings.Instance.StgPath, "NOAHCfgDatabase.sdf");

       private INoahCfgAccesslayer _NoahCfgAccesslayer;
        /// <summary>
        /// Static and unnamed, so it serializes constructors across the threads of this process
        /// only; the thread that waits must also be the one that releases, which the constructor's
        /// try/finally keeps.
        /// </summary>
        private static System.Threading.Mutex _MutexCTOR = new System.Threading.Mutex();

        private bool disposed = false;
        /// <summary>
        /// Watcher thread created lazily by the first StartJob call on this instance; it loops
        /// forever as a background thread, so it keeps sweeping until the process ends.
        /// </summary>
        private Thread watchJobs;

        /// <summary>
        /// Guards every read and write of jobs, which is touched both by the job methods on caller
        /// threads and by the watcher thread.
        /// </summary>
        private object lockJobs = new object();
        /// <summary>
        /// Maps a job id, a GUID string created by StartJob, to the delegate, its IAsyncResult and
        /// the time the job was last polled.
        /// </summary>
        private Dictionary<string, JobInfo> jobs = new Dictionary<string, JobInfo>();

        /// <summary>
        /// Runs once before the first use of the class; it must finish configuring log4net before
        /// log is assigned, because every member logs through that field.
        /// </summary>
        static NoahCfgDatabaseIF()
        {
            // Puts the process id into log4net's global context under the name ProcessID, so log
            // layouts may reference it.
            GlobalContext.Properties["ProcessID"] = System.Diagnostics.Process.GetCurrentProcess().Id.ToString();

            // Builds the config file name from the assembly's short name plus ".dll.config"; for
            // an assembly named Foo this is Foo.dll.config, a relative path resolved against the
            // process's current directory. ConfigureAndWatch then reloads the logging setup
            // whenever that file changes.
            FileInfo configFile = new FileInfo(log4net.Util.SystemInfo.AssemblyShortName(Assembly.GetExecutingAssembly()) + ".dll.config");

            log4net.Config.XmlConfigurator.ConfigureAndWatch(LogManager.GetRepository(), configFile);
            log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Every instance points _NoahCfgAccesslayer at the shared JSON access-layer instance, then
        /// decides whether the one-time migration must run. The static mutex makes concurrent
        /// constructors take turns, so a second thread sees the migrated flag already set by the
        /// first; any exception is logged and rethrown, and the mutex is released in every case.
        /// </summary>
        public NoahCfgDatabaseIF()
        {
            try
            {
                _MutexCTOR.WaitOne();
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.NoahCfgDatabaseIF: Mutext.WaitOne");

                _NoahCfgAccesslayer = NoahCfgJsonAccesslayer.Instance;
                // Migration runs only while the settings flag is still false and the older .sdf
                // file exists; when the file is missing there is nothing to copy, so the flag is
                // set true directly and later instances skip straight past this check.
                if (!ServerSettings.Instance.CfgDatabaseMigrated && File.Exists(CfgDatabasePath))
                {
                    if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.NoahCfgDatabaseIF ThreadID (2): {0}", Thread.CurrentThread.ManagedThreadId);
                    MigrateToJsonCfgFile();
                }
                else
                    ServerSettings.Instance.CfgDatabaseMigrated = true;
            }
            catch (Exception e)
            {
                log.ErrorFormat("NoahCfgDatabaseIF.NoahCfgDatabaseIF: Exception caught: {0}", e);
                // Rethrowing lets a failed construction reach the caller, who then gets no
                // instance; the finally block still releases the mutex before the exception
                // leaves.
                throw;
            }
            finally
            {
                // Released on the same thread that waited at the start of the try block, as a
                // Mutex requires.
                _MutexCTOR.ReleaseMutex();
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.NoahCfgDatabaseIF: Mutex.Released");
            }
        }

        /// <summary>call this when done.</summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not consulted: Dispose() and the finalizer run the same stop
        /// check. If CheckIfNoahDownloadStop throws, disposed stays false and Dispose() never
        /// reaches SuppressFinalize, so the finalizer later runs the check again and swallows any
        /// exception there.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
                CheckIfNoahDownloadStop();
            this.disposed = true;
        }

        /// <summary>as a safety precaution against the caller forgetting to call Dispose.</summary>
        ~NoahCfgDatabaseIF()
        {
            try
            {
                Dispose(false);
            }
            catch (Exception)
            {
                // CheckIfNoahDownloadStop has logged it; an exception must not leave the finalizer thread.
            }
        }

        /// <summary>
        /// Copies both tables of the older database into the JSON store: each scope blob goes
        /// through PutConfigurationdataByScope, each typed row through PutConfigurationData with
        /// its data type and two keys. Any failure is logged and swallowed, and the migrated flag
        /// is set in the finally block regardless, so later constructors skip migration even when
        /// it stopped part way.
        /// </summary>
        private void MigrateToJsonCfgFile()
        {
            bool Test = false;
            NoahCfgDatabaseAccesslayer configDb = null;
            try
            {
                configDb = new NoahCfgDatabaseAccesslayer();

                List<string> scopes;
                List<byte[]> scopesValues;
                // Returns two parallel lists in which scopes[i] belongs to scopesValues[i]; the
                // loop below relies on both having the same length.
                configDb.GetCfgTableValues(out scopes, out scopesValues);

                for (int i = 0; i < scopes.Count; i++)
                    PutConfigurationdataByScope(scopes[i], scopesValues[i]);

                List<string> dataTypes;
                List<int> keys1;
                List<int> keys2;
                List<byte[]> datas;
                // Four parallel lists with one entry per row: row i is the tuple (dataTypes[i],
                // keys1[i], keys2[i], datas[i]).
                configDb.GetConfigTableValues(out dataTypes, out keys1, out keys2, out datas);

                for (int i = 0; i < dataTypes.Count; i++)
                    PutConfigurationData(dataTypes[i], keys1[i], keys2[i], datas[i]);

                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.MigrateToJsonCfgFile: Data migrated");

                if (Test)
                    if (!TestCfsTableValues(scopes, scopesValues) || !TestConfigTableValues(dataTypes, keys1, keys2, datas))
                        log.ErrorFormat("NoahCfgDatabaseIF.MigrateToJsonCfgFile: Test failed");
            }
            catch (Exception e)
            {
                log.ErrorFormat("NoahCfgDatabaseIF.MigrateToJsonCfgFile: Error occurred file will not be migrated, Exception {0}", e);
            }
            finally
            {
                // Disposed here so the older database is closed whether or not the copy succeeded.
                if (configDb != null)
                    configDb.Dispose();

                ServerSettings.Instance.CfgDatabaseMigrated = true;
            }
        }

        /// <summary>
        /// Verifies the scope copy by reading everything back from the JSON layer and returning
        /// false at the first mismatch: unequal counts, a scope name absent from the JSON list, or
        /// unequal bytes. Presence is checked by searching, but bytes are compared at the same
        /// index i in both lists, so this check expects the JSON layer to return scopes in the
        /// order they were read from the older database.
        /// </summary>
        private bool TestCfsTableValues(List<string> scopes, List<byte[]> scopeValues)
        {
            List<string> scopesJson;
            List<byte[]> scopesValueJson;
            _NoahCfgAccesslayer.GetCfgTableValues(out scopesJson, out scopesValueJson);

            if (scopes.Count != scopesJson.Count)
            {
                log.ErrorFormat(string.Format("NoahCfgDatabaseIF.TestCfsTableValues: scopes.Count {0} != scopesJson.Count {1}", scopes.Count, scopesJson.Count));
                return false;
            }

            for (int i = 0; i < scopes.Count; i++)
            {
                if (scopesJson.FindIndex(x => x == scopes[i]) == -1)
                {
                    log.ErrorFormat("NoahCfgDatabaseIF.TestCfsTableValues: Failed to find scope {0} in Json file", scopes[i]);
                    return false;
                }

                if (!scopeValues[i].SequenceEqual(scopesValueJson[i]))
                {
                    log.ErrorFormat("NoahCfgDatabaseIF.TestCfsTableValues: scopesValue != scopesValueJson elemnt {0}", i);
                    return false;
                }
            }

            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.TestCfsTableValues: Test succeeded");

            return true;
        }

        /// <summary>
        /// Verifies the typed-row copy. For each original row it scans all JSON rows for the same
        /// (dataType, key1, key2) triple and compares the data with SequenceEqual, so rows may come
        /// back in any order, at the cost of n×m comparisons for n original and m JSON rows.
        /// </summary>
        private bool TestConfigTableValues(List<string> dataTypes, List<int> keys1, List<int> keys2, List<byte[]> data)
        {
            List<string> dataTypesJson;
            List<int> keys1Json, keys2Json;
            List<byte[]> dataJson;
            _NoahCfgAccesslayer.GetConfigTableValues(out dataTypesJson, out keys1Json, out keys2Json, out dataJson);

            if (dataTypes.Count != dataTypesJson.Count)
            {
                log.ErrorFormat(string.Format("NoahCfgDatabaseIF.TestConfigTableValues: dataTypes.Count {0} != dataTypesJson.Count {1}", dataTypes.Count, dataTypesJson.Count));
                return false;
            }

            for (int i = 0; i < dataTypes.Count; i++)
            {
                int j;
                for (j = 0; j < dataTypesJson.Count; j++)
                {
                    if (dataTypes[i] == dataTypesJson[j] &&
                        keys1[i] == keys1Json[j] &&
                        keys2[i] == keys2Json[j])
                    {
                        if (!data[i].SequenceEqual(dataJson[j]))
                        {
                            log.ErrorFormat("NoahCfgDatabaseIF.TestCfsTableValues: dataTypes != dataTypesJson elemnt {0}", j); 
                            return false;
                        }

                        break;
                    }
                }

                // Reaching the end of the inner loop without a break means no JSON row had this
                // triple; with three JSON rows and no match, j ends at 3 and the row counts as
                // missing.
                if (j == dataTypesJson.Count)
                {
                    log.ErrorFormat(string.Format("NoahCfgDatabaseIF.TestConfigTableValues: Failed to find {0}, {1}, {2} in Json data", dataTypes[i], keys1[i], keys2[i]), dataTypes[i], keys1[i], keys2[i]);
                    return false;
                }
            }

            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.TestConfigTableValues: Test succeeded");

            return true;
        }

        /// <summary>
        /// Reads the "WebServiceIntegration" scope and returns its UseWebService property parsed
        /// with bool.TryParse. Returns false when the scope or property is absent, when the text
        /// does not parse as a boolean, or when any exception occurs, because exceptions are logged
        /// and swallowed. If the property appears more than once, the last one parsed wins, since a
        /// failed parse also resets value to false.
        /// </summary>
        public bool LoadNoahwebIntegrationProcess()
        {
            bool value = false;
            try
            {
                CfgProperty[] cfgProperties = GetConfigurationData("WebServiceIntegration");
                if (cfgProperties != null)
                {
                    foreach (CfgProperty cfgProperty in cfgProperties)
                    {
                        if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.LoadNoahwebIntegrationProcess:  property: {0} Value: {1}", cfgProperty.Property, cfgProperty.Value);
                        if (cfgProperty.Property == "UseWebService")
                            bool.TryParse(cfgProperty.Value, out value);
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("NoahCfgDatabaseIF.LoadNoahwebIntegrationProcess: {0}", e);
            }

            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.LoadNoahwebIntegrationProcess: result {0}", value);

            return value;
        }

        /// <summary>
        /// Replaces the whole "WebServiceIntegration" scope: deleting first discards every property
        /// stored there, so afterwards the scope holds only UseWebService, written as
        /// value.ToString(), that is "True" or "False", a form LoadNoahwebIntegrationProcess
        /// parses. Errors are logged as fatal and not rethrown, so callers cannot tell whether the
        /// write happened.
        /// </summary>
        public void ToggelWebServiceIntegration(bool value)
        {
            try
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.ToggelWebServiceIntegration: Enter: ");

                DeleteConfigurationData("WebServiceIntegration");
                PutConfigurationData("WebServiceIntegration", "UseWebService", value.ToString());
            }
            catch (Exception e)
            {
                log.Fatal(e);
            }
            finally
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.ToggelWebServiceIntegration: Leave: ");
            }
        }

        public bool IsWSIEnabled()
        {
            return true;
        }

        private void setNoahCfgDatabaseAccesslayerReady()
        {
        }

        /// <summary>
        /// Check if NoahDownload should be stopped.
        /// </summary>
        /// <exception cref="NoahDataInterfaces.NoahDatabaseException"></exception>		
        public void CheckIfNoahDownloadStop()
        {
            // Also runs from Dispose and from the finalizer; exceptions are logged as fatal and
            // rethrown, and the finalizer path catches them.
            try
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.CheckIfNoahDownloadStop: ");

                // The scope name is the settings prefix joined to the key with an underscore,
                // exactly as SaveToCfgDb writes it; a missing scope leaves nothing to do.
                CfgProperty[] cfgProperties = GetConfigurationData("UseInternetUpdate_UseInternetUpdate");
                if (cfgProperties != null)
                {
                    foreach (CfgProperty cfgProperty in cfgProperties)
                    {
                        // Only the exact text "False" stops the service, the form bool.ToString
                        // produces; any other value, including a lowercase "false", leaves the
                        // service as it is.
                        if (cfgProperty.Property == "UseInternetUpdate" && cfgProperty.Value == "False")
                        {
                            StopNoahDownloadService();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
            finally
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.CheckIfNoahDownloadStop: Leave:");
            }
        }
        /// <summary>
        /// Check if NoahDownload should be running.
        /// </summary>
        /// <exception cref="NoahDataInterfaces.NoahDatabaseException"></exception>
        public void CheckIfNoahDownloadStart()
        {
            try
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.CheckIfNoahDownloadStart: ");

                // A null result means the scope was never written, which this method treats as a
                // first install.
                CfgProperty[] cfgProperties = GetConfigurationData("UseInternetUpdate_UseInternetUpdate");
                if (cfgProperties != null)
                {
                    if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.CheckIfNoahDownloadStart: CfgProperties != null");
                    foreach (CfgProperty cfgProperty in cfgProperties)
                    {
                        if (cfgProperty.Property == "UseInternetUpdate")
                        {
                            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.CheckIfNoahDownloadStart: CfgProperties == UseInternetUpdate");
                            // Only the exact text "True" starts the service; any other value, such
                            // as "False" or a lowercase "true", stops it instead.
                            if (cfgProperty.Value == "True")
                            {
                                StartNoahDownloadService();
                            }
                            else
                            {
                                StopNoahDownloadService();
                            }

                        }


                    }
                }
                else// Firts install, save data in cfgDb
                {
                    // First install: SaveToCfgDb seeds the default settings, including
                    // UseInternetUpdate = "True", then the service is started, and later calls
                    // find the scope and take the branch above.
                    if (log.IsDebugEnabled) log.DebugFormat("Put Configuration: UseInternetUpdate_UseInternetUpdate, UseInternetUpdate, True");
                    this.SaveToCfgDb();
                    StartNoahDownloadService();

                }
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
            finally
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.CheckIfNoahDownloadStart: Leave:");
            }
        }

        /// <summary>
        /// If the UW has a configuration data base at all this is the first install.
        /// Save to configuration data base. If we connect to a another UW this data will be deleted
        /// by the deployment manager.
        /// </summary>
        private void SaveToCfgDb()
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.SaveToCfgDb: ");

            // Here we putt all default values for the Noah Download service as they were defined in the registry
            List<string> oldRegKeys = new List<string>();
            // Each key is stored in its own scope named "<prefix>_<key>", holding a single
            // property named after the key; for example "Email" becomes scope
            // "UseInternetUpdate_Email" with property Email set to string.Empty. BuildNumber is
            // listed but has no case in the switch below, so nothing is written for it.
            oldRegKeys.Add("DownloadFolder");
            oldRegKeys.Add("UseInternetUpdate");
            oldRegKeys.Add("AutomaticDownload");
            oldRegKeys.Add("Email");
            oldRegKeys.Add("ProductName");
            oldRegKeys.Add("BuildNumber");
            oldRegKeys.Add("FileName");
            oldRegKeys.Add("RemoteUrl");
            oldRegKeys.Add("LocalHttpServerPath");
            oldRegKeys.Add("RemoteHttpServerPath");

            // Scope-name prefixes; the first yields "UseInternetUpdate_UseInternetUpdate", the
            // scope both start and stop checks read, and the "LastNoahVersion_" scopes have the
            // shape GetUnInstalledModulesDef looks up by prefix.
            string dataTypeSettings = "UseInternetUpdate";
            string dataTypeVersion = "LastNoahVersion";

            string localHttpServerPath = string.Empty;
            string remoteHttpServerPath = string.Empty;

            foreach (string s in oldRegKeys)
            {
                switch (s)
                {
                    case "DownloadFolder":
                        // The download folder is a fixed subfolder of the machine-wide
                        // CommonApplicationData folder, so it is the same for every user on the
                        // machine.
                        string directoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRIVEVEX\\Noah\\Downloads\\Noah4");
                        if (log.IsDebugEnabled) log.DebugFormat("Saving: {0} {1} {2}", dataTypeSettings, s, directoryPath);
                        this.PutConfigurationData(dataTypeSettings + "_" + s, s, directoryPath);
                        break;
                    case "UseInternetUpdate":
                        if (log.IsDebugEnabled) log.DebugFormat("Saving: {0} {1} {2}", dataTypeSettings, s, "True");
                        this.PutConfigurationData(dataTypeSettings + "_" + s, s, "True");
                        break;
                    case "AutomaticDownload":
                        if (log.IsDebugEnabled) log.DebugFormat("Saving: {0} {1} {2}", dataTypeSettings, s, "False");
                        this.PutConfigurationData(dataTypeSettings + "_" + s, s, "False");
                        break;
                    case "Email":
                        if (log.IsDebugEnabled) log.DebugFormat("Saving: {0} {1} {2}", dataTypeSettings, s, string.Empty);
                        this.PutConfigurationData(dataTypeSettings + "_" + s, s, string.Empty);
                        break;
                    case "ProductName":
                        if (log.IsDebugEnabled) log.DebugFormat("Saving: {0} {1} Noah 4", dataTypeVersion, s);
                        this.PutConfigurationData(dataTypeVersion + "_" + s, s, "Noah4");
                        break;
                    case "FileName":
                        if (log.IsDebugEnabled) log.DebugFormat("Saving: {0} {1} Setup.exe", dataTypeVersion, s);
                        this.PutConfigurationData(dataTypeVersion + "_" + s, s, "Setup.exe");
                        break;
                    case "RemoteUrl":
                        if (log.IsDebugEnabled) log.DebugFormat("Saving: {0} {1} http://localhost/BITStest/Noah4.zip", dataTypeVersion, s);
                        this.PutConfigurationData(dataTypeVersion + "_" + s, s, "http://localhost/BITStest/Noah4.zip");
                        break;
                    case "LocalHttpServerPath":
                        if (log.IsDebugEnabled) log.DebugFormat("Saving: {0} {1} {2}", dataTypeSettings, s, localHttpServerPath);
                        // Both HTTP server path scopes are written with the string.Empty these
                        // locals were initialised with; nothing in this method assigns them
                        // anything else.
                        this.PutConfigurationData(dataTypeSettings + "_" + s, s, localHttpServerPath);
                        break;
                    case "RemoteHttpServerPath":
                        if (log.IsDebugEnabled) log.DebugFormat("Saving: {0} {1} {2}", dataTypeSettings, s, remoteHttpServerPath);
                        this.PutConfigurationData(dataTypeSettings + "_" + s, s, remoteHttpServerPath);
                        break;
                }

            }
        }

        private string GetVersionNumber()
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.GetVersionNumber: ");

            string noah4Version = string.Empty;
            var subKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\PRIVEVEX\\Installationinfo\\Noah\\v4", false);
            if (subKey != null)
            {
                var noah4VersionTemp = (string)subKey.GetValue("Version");
                if (noah4VersionTemp != null)
                {
                    var splitVersion = noah4VersionTemp.Split('.');
                    noah4Version = splitVersion[0] + "." + splitVersion[1] + "." + splitVersion[2];
                }
            }
            return noah4Version;
        }

        /// <summary>
        /// Is service installed?
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns>
        ///   <c>true</c> if [is service installed] [the specified service name]; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsServiceInstalled(string serviceName)
        {
            // Enumerates every installed service and matches on the service name with ordinary,
            // case-sensitive string equality.
            bool isServiceInstalled = ServiceController.GetServices().Any(service => service.ServiceName == serviceName);
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.IsServiceInstalled: ServiceName='{0}' is installed = '{1}'", serviceName, isServiceInstalled);

            return isServiceInstalled;
        }

        /// <summary>
        /// Gets the service start up mode.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns></returns>
        private static string GetServiceStartUpMode(string serviceName)
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.GetServiceStartUpMode: ");

            // Queries WMI's Win32_Service class for the named service and returns its StartMode
            // text, such as "Auto", "Manual" or "Disabled"; "<null>" comes back when no service
            // matches or the query throws.
            var searcher = new ManagementObjectSearcher(string.Format("SELECT * FROM Win32_Service WHERE Name = '{0}'", serviceName));
            if (null == searcher)
            {
                return "<null>";
            }
            try
            {
                // Returns from the first result; Name identifies a single service, so at most one
                // object is expected.
                foreach (ManagementObject o in searcher.Get())
                {
                    return o.GetPropertyValue("StartMode").ToString();
                }
            }
            catch (Exception)
            {
                return "<null>";
            }
            return "<null>";
        }


        /// <summary>
        /// Determines whether [is oas installation].
        /// </summary>
        /// <returns>
        /// <c>true</c> if [is oas installation]; otherwise, <c>false</c>.
        /// </returns>
        private static bool IsOASInstallation()
        {
            bool oasInstallation = false;
            // Opens the 32-bit registry view explicitly, so a 64-bit process reads the same key a
            // 32-bit installer wrote under WOW6432Node; both keys are disposed by the using
            // blocks.
            using (RegistryKey hklm32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey subKey = hklm32.OpenSubKey("SOFTWARE\\PRIVEVEX\\Installationinfo\\Noah\\v4"))
            {
                if (subKey != null)
                {
                    var value = subKey.GetValue("OAS");
                    if (value != null)
                    {
                        // Only a DWORD value counts: any value above zero marks an OAS
                        // installation, zero or negative does not, and any other value kind is
                        // logged as a warning and leaves the result false.
                        if (subKey.GetValueKind("OAS") == RegistryValueKind.DWord)
                        {
                            if ((int)value > 0)
                            {
                                oasInstallation = true;
                            }
                            if (log.IsDebugEnabled) log.DebugFormat("OAS='{0}'", value);
                        }
                        else
                        {
                            if (log.IsWarnEnabled) log.Warn("NoahCfgDatabaseIF.IsOASInstallation: OAS value has an unexpected value kind");
                        }
                    }
                }
            }
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.IsOASInstallation: OAS Installation = '{0}'", oasInstallation);

            return oasInstallation;
        }

        /// <summary>
        /// Runs on a background thread started by StartNoahDownloadService. It asks the service to
        /// start and waits up to 45 seconds for Running; every failure type is logged and
        /// swallowed, since an exception escaping here would be unhandled on this thread, which
        /// ends the process. The status is logged again in the finally block whatever happened.
        /// </summary>
        public void FuncToExec()
        {
            var timeout = new TimeSpan(0, 0, 45);

            try
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.FuncToExec: Current Service status: '{0}'", _sc.Status);

                _sc.Start();
                _sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                if (log.IsWarnEnabled) log.WarnFormat("Service '{0}' failed to start within '{1}' seconds", _NoahUpdateServiceName, timeout.Seconds);
            }
            catch (System.InvalidOperationException ex)
            {
                if (log.IsWarnEnabled) log.WarnFormat("Service host failed to open service: {0}", ex);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                if (log.IsWarnEnabled) log.WarnFormat("Service host failed with a Win32Exception: {0}", ex);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Service {0} failed to start: {1} ", _NoahUpdateServiceName,ex);
            }
            finally
            {
                if (log.IsDebugEnabled) log.DebugFormat("New Service status: '{0}'", _sc.Status);
            }
        }


        public void StartNoahDownloadService()
        {
            try
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.StartNoahDownloadService: ");

                // Four guards run in order, each returning early: OAS installations are left
                // alone, an uninstalled service cannot be started, a Disabled start mode would
                // make Start fail, and a service already Running needs nothing. Only then is the
                // start handed to a background thread, so the caller does not wait up to 45
                // seconds.
                if (IsOASInstallation()) return;

                if (!IsServiceInstalled(_NoahUpdateServiceName)) return;

                if ("Disabled" == (GetServiceStartUpMode(_NoahUpdateServiceName)))
                {
                    log.InfoFormat("Service StartUpMode: Disabled");
                    return;
                }

                if (_sc.Status != ServiceControllerStatus.Running)
                {
                    new Thread(FuncToExec) { IsBackground = true }.Start();
                }

            }
            catch (Exception e)
            {
                log.Error("StartNoahDownloadService", e);
            }
            finally
            {
                 if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.StartNoahDownloadService: Leave: ");
            }
        }

        /// <summary>
        /// Counterpart of FuncToExec for stopping: asks the service to stop and waits up to 45
        /// seconds for Stopped, logging a timeout or an InvalidOperationException as a warning.
        /// Only those two exception types are caught here.
        /// </summary>
        public void FuncToExecStopService()
        {
            var timeout = new TimeSpan(0, 0, 45);

            try
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.FuncToExecStopService: Current Service status: '{0}'", _sc.Status);
                _sc.Stop();
                _sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
            catch (System.ServiceProcess.TimeoutException)
            {
                if (log.IsWarnEnabled) log.WarnFormat("NoahCfgDatabaseIF.FuncToExecStopService: Service '{0}' failed to start within '{1}' seconds", _NoahUpdateServiceName, timeout.Seconds);
            }
            catch (System.InvalidOperationException ex)
            {
                if (log.IsWarnEnabled) log.WarnFormat("NoahCfgDatabaseIF.FuncToExecStopService: Service '{0}' could not be stopped: {1}", _NoahUpdateServiceName, ex);
            }
            finally
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.FuncToExecStopService: New Service status: '{0}'", _sc.Status);
            }
        }

        public void StopNoahDownloadService()
        {
            try
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.StopNoahDownloadService: Enter");

                if (IsOASInstallation()) return;

                if (!IsServiceInstalled(_NoahUpdateServiceName)) return;

                // A stop is requested only from Running; a service that is, for example,
                // StartPending or Paused is left alone. The OAS and installed guards match those
                // for starting, without the start-mode check.
                if (_sc.Status == ServiceControllerStatus.Running)
                {
                    new Thread(FuncToExecStopService){ IsBackground = true }.Start();
                }

            }
            catch (Exception e)
            {
                log.Error("StopNoahDownloadService", e);
            }
            finally
            {
                 if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.StopNoahDownloadService: Leave:");
            }
        }


        /// <summary>
        /// Passes the argument straight to the access layer's repair; errors are logged as fatal
        /// and swallowed, unlike most wrappers in this class, which rethrow.
        /// </summary>
        public void DbRepair(Object o)
        {
            try
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.DbRepair: Enter:");
                setNoahCfgDatabaseAccesslayerReady();
                _NoahCfgAccesslayer.DbRepair(o);
            }
            catch (Exception e)
            {
                log.Fatal(e);
            }
            finally
            {
                 if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.DbRepair: Leave:");
            }
        }

    
        /*-------------------NOAH4: ONLY USED BY THE NOAH 4 ENGINE: Do not call these functions -------*/
        public void HandleNoahEngineDataObject(ref object noahEngineDataObject)
        {
            try
            {
                // The ref parameter carries the request in and the result out: an input that is
                // not a Noah4EngineCommand is left untouched, and each case either stores its
                // result, sets null, or leaves the command object in place, so callers must know
                // per command which of these comes back. Exceptions from any case are logged and
                // rethrown.
                Noah4EngineCommand engineCmd = noahEngineDataObject as Noah4EngineCommand;
                if (engineCmd != null)
                {
                    if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.HandleNoahEngineDataObject: cmd.Command: {0}", engineCmd.Command);
                    switch (engineCmd.Command)
                    {
                        // These update commands are accepted without action, and the command
                        // object is handed back unchanged.
                        case Noah4EngineCommandEnum.GetMediaTypes:
                        case Noah4EngineCommandEnum.GETUPDATECONFIGTABLE:
                        case Noah4EngineCommandEnum.PRINTTARGETVERSION:
                        case Noah4EngineCommandEnum.PUTUPDATECONFIGTABLE:
                        case Noah4EngineCommandEnum.PUTUPDATESTATUS:
                        case Noah4EngineCommandEnum.PUTUPDATETARGET:
                            break;
                        // Only the Scope of the Noah4ConfigurationDataByPropertyValue is used; its
                        // Property and Value are ignored and the whole scope is deleted.
                        case Noah4EngineCommandEnum.DeleteConfigurationDataByScope:
                            Noah4ConfigurationDataByPropertyValue deleteScopeCmd = engineCmd.Data as Noah4ConfigurationDataByPropertyValue;
                            if (deleteScopeCmd != null)
                            {
                                DeleteConfigurationData(deleteScopeCmd.Scope);
                            }
                            noahEngineDataObject = null;   
                            break;
                        // Unlike the other put and delete cases, this one does not clear
                        // noahEngineDataObject, so the command object itself is returned.
                        case Noah4EngineCommandEnum.DeleteConfigurationData:
                            Noah4ConfigData deleteDataCmd = engineCmd.Data as Noah4ConfigData;
                            if (deleteDataCmd != null)
                            {
                                DeleteConfigurationData(deleteDataCmd.DataType, deleteDataCmd.Key1, deleteDataCmd.Key2);
                            }
                            break;        
                        case Noah4EngineCommandEnum.GetCfgConfigData:
                            Noah4ConfigData getDataCmd = engineCmd.Data as Noah4ConfigData;
                            if (getDataCmd != null)
                            {
                                // Data must be a field of Noah4ConfigData for it to be passed as
                                // out; the fetched bytes are then returned on their own, not
                                // wrapped in the command.
                                GetConfigurationData(getDataCmd.DataType, getDataCmd.Key1, getDataCmd.Key2, out getDataCmd.Data);
                                noahEngineDataObject = getDataCmd.Data;
                            
                            }
                            break;
                        case Noah4EngineCommandEnum.PutCfgConfigData:
                            Noah4ConfigData putDataCmd = engineCmd.Data as Noah4ConfigData;
                            if (putDataCmd != null)
                            {
                                PutConfigurationData(putDataCmd.DataType, putDataCmd.Key1, putDataCmd.Key2, putDataCmd.Data);
                            }
                            noahEngineDataObject = null;
                            break;
                        case Noah4EngineCommandEnum.DeleteConfigurationDatabyId:
                            // Convert.ToInt32 accepts a boxed int, a numeric string and other
                            // convertible values; a null Data gives 0, and a non-numeric string
                            // throws, which reaches the outer catch.
                            int dbId = Convert.ToInt32(engineCmd.Data);
                            DeleteConfigurationDatabyId(dbId);
                            noahEngineDataObject = null;
                            break;
                        case Noah4EngineCommandEnum.GetAllConfigurationDataByScope:
                            CfgScopeValues allScopeValues = engineCmd.Data as CfgScopeValues;
                            if (allScopeValues != null)
                            {
                                // The incoming object supplies only the scope; the out argument
                                // replaces it with a new CfgScopeValues holding every stored value
                                // with its id and date.
                                GetAllConfigurationDataByScope(allScopeValues.Scope, out allScopeValues);
                                noahEngineDataObject = allScopeValues;
                            }
                            else
                            {
                                noahEngineDataObject = null;
                            }
                            break;
                        case Noah4EngineCommandEnum.PutConfigurationdataByScope:
                            CfgScopeValues scopeValues = engineCmd.Data as CfgScopeValues;
                            if (scopeValues != null)
                            {
                                // Each non-null value is stored with its own
                                // PutConfigurationdataByScope call for the same scope, so n
                                // non-null values make n calls; null entries are skipped.
                                foreach (byte[] val in scopeValues.Values)
                                {
                                    if (val != null)
                                        PutConfigurationdataByScope(scopeValues.Scope, val);
                                }
                            }
                            noahEngineDataObject = null;
                            break;
                        case Noah4EngineCommandEnum.UpdateConfigurrationDataById:
                            Noah4ConfigData updateByIdCmd = engineCmd.Data as Noah4ConfigData;
                            if (updateByIdCmd != null)
                            {
                                // Key1 serves as the row id and Data as the new bytes; DataType
                                // and Key2 are not used.
                                UpdateConfigurrationDataById(updateByIdCmd.Key1, updateByIdCmd.Data);
                            }
                            noahEngineDataObject = null;
                            break;
                        case Noah4EngineCommandEnum.GETSCOPEVALUES:
                            Noah4ConfigurationDataByPropertyValue getScopeValuesCmd = engineCmd.Data as Noah4ConfigurationDataByPropertyValue;
                            if (getScopeValuesCmd != null)
                            {
                                // Reuses GetConfigurationData(scope) to parse the scope's XML,
                                // then copies each property name and value into a new
                                // Noah4ConfigurationDataByPropertyValue, giving an array as long
                                // as the parsed one. If the cast fails, the command object is left
                                // in place.
                                CfgProperty[] scopeProperties = GetConfigurationData(getScopeValuesCmd.Scope);

                                if (scopeProperties != null)
                                {
                                    Noah4ConfigurationDataByPropertyValue[] propertyValues = new Noah4ConfigurationDataByPropertyValue[scopeProperties.Length];
                                    int i = 0;

                                    foreach (CfgProperty p in scopeProperties)
                                    {
                                        Noah4ConfigurationDataByPropertyValue opv = new Noah4ConfigurationDataByPropertyValue();
                                        opv.Property = p.Property;
                                        opv.Value = p.Value;

                                        propertyValues[i] = opv;
                                        i++;
                                    }

                                    noahEngineDataObject = propertyValues;
                                }
                                else
                                {
                                    noahEngineDataObject = null;
                                }
                            }
                            break;
                        case Noah4EngineCommandEnum.PUTSCOPEVALUES:
                            Noah4ConfigurationDataByPropertyValue putScopeValuesCmd = engineCmd.Data as Noah4ConfigurationDataByPropertyValue;
                            if (putScopeValuesCmd != null)
                            {
                                // Writes one property into the scope through
                                // PutConfigurationData(scope, property, value), which creates the
                                // scope's XML document when nothing is stored yet.
                                PutConfigurationData(putScopeValuesCmd.Scope, putScopeValuesCmd.Property, putScopeValuesCmd.Value);
                            }
                            noahEngineDataObject = null;
                            break;
                        case Noah4EngineCommandEnum.GetSystemLevelFileSize:
                            string fileName = engineCmd.Data as string;
                            // The bare log file name is mapped to its full path in the Logs folder
                            // under CommonApplicationData; any other string is used as a path as
                            // given. The reply is SmartFileSplitter's chunk count, or null when
                            // Data was not a string.
                            if (fileName == "NoahServerService.log")
                            {
                                fileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("PRIVEVEX{0}Noah{0}Logs{0}{1}", Path.DirectorySeparatorChar,"NoahServerService.log"));
                            }
                            if (fileName != null)
                            {
                                SmartFileSplitter sfs = new SmartFileSplitter();
                                noahEngineDataObject = sfs.GetNumberOfFileChunks(fileName);
                            }
                            else noahEngineDataObject = null;

                            break;


                        // Receives a file in numbered chunks, one per call. Each chunk is written
                        // to the work folder under the file's name with the chunk number appended,
                        // and the call carrying the last number, Chuncks − 1, joins them. For
                        // example, with a FileName ending in update.zip and Chuncks = 3, the files
                        // update.zip0, update.zip1 and update.zip2 are written and the third call
                        // merges them into update.zip. A ChunckNo of -1 returns without writing.
                        case Noah4EngineCommandEnum.PutSystemLevelFileChuncks:
                            SystemLevelFileValues systemLevelFileValues = engineCmd.Data as SystemLevelFileValues;

                            if (systemLevelFileValues == null)
                                return;

                            var systemLevelFileFileInfo = new FileInfo(systemLevelFileValues.FileName);
                            var directoryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRIVEVEX\\Noah\\SystemUpdate\\Data");

                            if (!Directory.Exists(directoryPath))
                            {
                                Directory.CreateDirectory(directoryPath);
                            }

                            if (String.IsNullOrEmpty(systemLevelFileValues.FileName)) break;

                            if (systemLevelFileValues.ChunckNo == -1) return;

                            string tempFileName = directoryPath + "\\" + systemLevelFileFileInfo.Name;
                            // FileMode.Create overwrites an existing chunk file, so sending the
                            // same chunk number again replaces the earlier data.
                            using (FileStream chunckFile = new FileStream(tempFileName + systemLevelFileValues.ChunckNo, FileMode.Create, FileAccess.Write))
                            {
                                foreach (byte b in systemLevelFileValues.Chunck)
                                {
                                    chunckFile.WriteByte(b);
                                }
                            }

                            if (systemLevelFileValues.ChunckNo == systemLevelFileValues.Chuncks - 1)
                            {
                                string startFile = null;
                                // Quoted chunk names joined with "+" form the source list of a
                                // binary copy; for three chunks the line reads Copy /b "…0" +"…1"
                                // +"…2"  "…update.zip" with full paths in place of the dots,
                                // followed by one Del line per chunk.
                                string[] allChunckFiles = Enumerable.Range(0, systemLevelFileValues.Chuncks).Select(n => tempFileName + n).ToArray();
                                foreach (string chunckFile in allChunckFiles)
                                {
                                    if (startFile == null)
                                    {
                                        startFile = startFile + "\"" + chunckFile + "\" ";
                                    }
                                    else
                                    {
                                        startFile = startFile + "+\"" + chunckFile + "\" ";
                                    }
                                }

                                using (StreamWriter sw = new StreamWriter(directoryPath + "\\" + "batch.bat"))
                                {
                                    StringBuilder batchFile = new StringBuilder();
                                    batchFile.AppendLine("Copy /b " + startFile + " \"" + tempFileName + "\"");
                                    foreach (var tempChunckName in allChunckFiles)
                                    {
                                        batchFile.AppendLine("Del \"" + tempChunckName + "\"");
                                    }
                                    sw.Write(batchFile.ToString());
                                }

                                // The batch file runs hidden and this thread waits for it to exit,
                                // so the merged file exists before its bytes are read and handed
                                // to SystemUpdateHelper. The merged file, the batch file and then
                                // the work folder are deleted; a non-recursive Directory.Delete
                                // succeeds only on an empty folder, which holds once the batch has
                                // removed every chunk.
                                ProcessStartInfo startInfo = new ProcessStartInfo();
                                startInfo.WorkingDirectory = directoryPath;
                                startInfo.FileName = directoryPath + "\\" + "batch.bat";
                                startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                                startInfo.UseShellExecute = false;
                                startInfo.Verb = "runas";
                                Process process = Process.Start(startInfo);
                                if (process != null)
                                    process.WaitForExit();
                                SystemUpdateHelper.Instance.PutSystemUpdateFile(File.ReadAllBytes(tempFileName));
                                
                                if (File.Exists(tempFileName))
                                {
                                    File.Delete(tempFileName);
                                }
                                if (File.Exists(startInfo.FileName))
                                {
                                    File.Delete(startInfo.FileName);
                                }
                                if (Directory.Exists(directoryPath))
                                {
                                    Directory.Delete(directoryPath);
                                }

                            }
                            break;

                        case Noah4EngineCommandEnum.GetSystemHelperLevel:
                            // Replies with the highest version SystemUpdateHelper currently holds;
                            // the debug line calls GetCurrentMaxVersion a second time just for
                            // logging.
                            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.HandleNoahEngineDataObject: GetSystemHelperLevel: {0}", SystemUpdateHelper.Instance.GetCurrentMaxVersion());
                            noahEngineDataObject = SystemUpdateHelper.Instance.GetCurrentMaxVersion();
                            break;

                        case Noah4EngineCommandEnum.GetSystemHelperFile:
                            // Data must be a boxed int, or the cast throws into the outer catch.
                            // The bytes go to a new GUID-named .zip file in the temp folder and
                            // only its path is returned, so that file stays on disk after this
                            // call.
                            var version = (int)engineCmd.Data;
                            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.HandleNoahEngineDataObject: GetSystemHelperFile version: {0}", version);

                            var tempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".zip");
                            File.WriteAllBytes(tempFilePath, SystemUpdateHelper.Instance.GetSystemUpdateFile(SystemUpdateHelper.Instance.GetCurrentMaxVersion()));

                            noahEngineDataObject = tempFilePath;

                            break;

                        case Noah4EngineCommandEnum.GetSystemLevelFileChunk:
                            string chunkRequest = engineCmd.Data as string;
                            string chunkFileName;
                            if (chunkRequest != null && chunkRequest.Contains("NoahServerService.log"))
                            {
                                chunkFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("PRIVEVEX{0}Noah{0}Logs{0}{1}", Path.DirectorySeparatorChar, "NoahServerService.log"));
                                string[] temp = chunkRequest.Split(new char[] { ';' }, 2);
                                int partNr = -1;
                                if (!Int32.TryParse(temp[0],out partNr)) break;

                                SmartFileSplitter sfs = new SmartFileSplitter();
                                noahEngineDataObject = sfs.GetFileChunk(chunkFileName, partNr);
                               
                            } 
                            else if (chunkRequest != null)
                            {
                                string[] temp = chunkRequest.Split(new char[]{';'}, 2);
                                chunkFileName = temp[1];
                                int partNr = -1;
                                if (!Int32.TryParse(temp[0],out partNr)) break;

                                SmartFileSplitter sfs = new SmartFileSplitter();
                                noahEngineDataObject = sfs.GetFileChunk(chunkFileName, partNr);
                            }
                            else noahEngineDataObject = null;

                            break;
                        case Noah4EngineCommandEnum.GetSystemLevelFileChuncks:
                            // Replies with SmartFileSplitter's collect command for the named file,
                            // mapping the bare log file name to its full path the same way
                            // GetSystemLevelFileSize does.
                            string collectFileName = engineCmd.Data as string;
                            string logFileName;

                            if (collectFileName == "NoahServerService.log")
                            {
                                logFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), string.Format("PRIVEVEX{0}Noah{0}Logs{0}{1}", Path.DirectorySeparatorChar, "NoahServerService.log"));

                                SmartFileSplitter sfs = new SmartFileSplitter();
                                noahEngineDataObject = sfs.GetCollectCommand(logFileName);
                            }
                            else if (collectFileName != null)
                            {
                                SmartFileSplitter sfs = new SmartFileSplitter();
                                noahEngineDataObject = sfs.GetCollectCommand(collectFileName);
                            }
                            else noahEngineDataObject = null;
                            break;

                        case Noah4EngineCommandEnum.CREATEBACKUP:
                            // A null or non-string Data skips the backup; otherwise CreateBackUp
                            // runs, and in both cases the command object is returned unchanged.
                            string destPath = engineCmd.Data as string;
                            if (destPath == null)
                                break;

                            CreateBackUp(destPath);

                            break;
                        case Noah4EngineCommandEnum.GETTEMPPATHALLUSERS:
                            noahEngineDataObject = PRIVEVEX.Noah.CommonUtil.Util.GetTempPathAllUsers();
                            break;
                        case Noah4EngineCommandEnum.GetFileSize:
                            // Replies with the file's length in bytes as a long; for a missing
                            // file, Length throws FileNotFoundException, which the outer catch
                            // logs and rethrows.
                            var fi = new FileInfo(engineCmd.Data as string);
                            noahEngineDataObject = fi.Length;
                            break;
                        case Noah4EngineCommandEnum.PUTSYSTEMUPDATEFILE:
                            // The file's bytes are handed to SystemUpdateHelper and the file is
                            // then deleted, so the file named by the caller is consumed by this
                            // command.
                            string filePathName = engineCmd.Data as string;

                            if (filePathName == null)
                            {
                                log.ErrorFormat("NoahCfgDatabaseIF.HandleNoahEngineDataObject: Missing file name");
                            }

                            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.HandleNoahEngineDataObject: Updating SystemUpdateFile from {0}", filePathName);

                            SystemUpdateHelper.Instance.PutSystemUpdateFile(File.ReadAllBytes(filePathName));
                            File.Delete(filePathName);

                            break;
                        case Noah4EngineCommandEnum.GetSystemHelperVersion:
                            int maxVersion;
                            bool isExternal;
                            // Both values come back through out parameters and are packed into a
                            // single SystemUpdateHelperVersion for the reply.
                            SystemUpdateHelper.Instance.GetCurrentMaxVersion(out isExternal, out maxVersion);
                            noahEngineDataObject = new SystemUpdateHelperVersion { IsExternalVersion = isExternal, Version = maxVersion };
                            break;


                        default:
                            // An unknown command is only logged; nothing is thrown and the command
                            // object goes back unchanged.
                            log.ErrorFormat("NoahCfgDatabaseIF.HandleNoahEngineDataObject: Unknown command {0}", engineCmd.Command);
                            break;

                    }
                }
            }
            catch (Exception e)
            {
                    log.ErrorFormat("NoahCfgDatabaseIF.HandleNoahEngineDataObject: Exception: {0}", e);
                    throw;
            }
        }


        /// <summary>
        /// The delete, get and put wrappers below share one shape: reject a null name, call the
        /// matching access-layer method, and log any exception as fatal before rethrowing it,
        /// including the null-argument exception thrown inside the same try.
        /// </summary>
        public void DeleteConfigurationData(string dataType,int key1, int key2)
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.DeleteConfigurationData: ");
            try
            {
                if (dataType == null)
                {
                    throw new Noah_E_NullArgumentPassedException("Delete method recived a null argument");
                }
                setNoahCfgDatabaseAccesslayerReady();
                _NoahCfgAccesslayer.DeleteConfigurationData(dataType, key1, key2);
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
        }
        public void DeleteConfigurationData(string scope)
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.DeleteConfigurationData: ");

            try
            {
                if (scope == null)
                {
                    throw new Noah_E_NullArgumentPassedException("Delete method recived a null argument");
                }
                setNoahCfgDatabaseAccesslayerReady();
                _NoahCfgAccesslayer.DeleteConfigurationData(scope);
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
        }
        public void DeleteConfigurationDatabyId(int id)
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.DeleteConfigurationDatabyId: ");

            try
            {
                setNoahCfgDatabaseAccesslayerReady();

                _NoahCfgAccesslayer.DeleteConfigurationDatabyId(id);

            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
        }
        /// <summary>
        /// Parses a scope's stored XML into name/value pairs. The document's last child is taken as
        /// the root element, so a leading XML declaration is passed over; each attribute of each
        /// Property child becomes one CfgProperty. For a root containing &lt;Property
        /// UseWebService="True"/&gt;, the result holds ("UseWebService", "True"). Null is returned
        /// when the scope has no data or the root has no children.
        /// </summary>
        public CfgProperty[] GetConfigurationData(string scope)
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.GetConfigurationData: scope={0}", scope);
            CfgProperty[] results = null;

            int count = 0;
            byte[] scopeValues = null;
            try
            {
                if (scope == null)
                {
                    throw new NoahDatabaseException(NOAHErrorType.NOAH_E_NULLARGUMENT);
                }
                GetConfigurationData(scope, out scopeValues);
                // A missing scope yields null rather than an empty array, which
                // CheckIfNoahDownloadStart reads as a first install.
                if (scopeValues == null) return null;
                XmlDocument doc = ByteToXMLDoc(scopeValues);
                XmlNode temp = doc.LastChild;
                if (temp.HasChildNodes)
                {
                    results = new CfgProperty[temp.ChildNodes.Count];
                    foreach (XmlNode node in temp.ChildNodes)
                    {
                        if (node.Name == "Property")
                        {
                            foreach (XmlAttribute attribute in node.Attributes)
                            {
                                CfgProperty prop = new CfgProperty(attribute.Name, attribute.Value);
                                results[count] = prop;
                                count++;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }

            return results;

        }
        public void GetConfigurationData(string scope,out byte[] scopeValues)
        {
            scopeValues = null;
            try
            {
                if (scope == null)
                {
                    throw new NoahDatabaseException(NOAHErrorType.NOAH_E_NULLARGUMENT);
                }
                setNoahCfgDatabaseAccesslayerReady();

                _NoahCfgAccesslayer.GetConfigurationData(scope, out scopeValues);

            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
        }
        public void GetAllConfigurationDataByScope(string scope, out CfgScopeValues scopeValues)
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.GetAllConfigurationDataByScope: ");

            scopeValues = null;

            try
            {
                if (scope == null)
                {
                    throw new NoahDatabaseException(NOAHErrorType.NOAH_E_NULLARGUMENT);
                }
                // These lists are replaced by the out arguments of the access-layer call; creating
                // them here only gives the variables a value beforehand.
                List<byte[]> tempScopeValues = new List<byte[]>();
                List<int> ids = new List<int>();
                List<DateTime> dates = new List<DateTime>();

                setNoahCfgDatabaseAccesslayerReady();

                _NoahCfgAccesslayer.GetAllConfigurationDataByScope(scope, out tempScopeValues, out ids, out dates);
                scopeValues = new CfgScopeValues(scope, tempScopeValues, ids, dates);
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
        }

        public void GetConfigurationData(string dataType, int key1, int key2, out byte[] data)
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.GetConfigurationData: dataType={0} ", dataType);

            data = null;
            try
            {
                if (dataType == null)
                {
                    throw new Noah_E_NullArgumentPassedException("Get method recived a null argument");
                }
                setNoahCfgDatabaseAccesslayerReady();
                _NoahCfgAccesslayer.GetConfigurationData(dataType, key1, key2, out data);

            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }

        }
        public void PutConfigurationData(string dataType, int key1, int key2, byte[] data)
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.PutConfigurationData: ");

            try
            {
                if (dataType == null)
                {
                    throw new Noah_E_NullArgumentPassedException("Put method recived a null argument");
                }
                setNoahCfgDatabaseAccesslayerReady();
                _NoahCfgAccesslayer.PutConfigurationData(dataType, key1, key2, data);
            }

            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
        }
        public void PutConfigurationData(string scope, byte[] scopeValues)
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.PutConfigurationData: ");

            try
            {
                if (scope == null)
                {
                    throw new Noah_E_NullArgumentPassedException("Put method recived a null argument");
                }
                setNoahCfgDatabaseAccesslayerReady();
                _NoahCfgAccesslayer.PutConfigurationData(scope, scopeValues);
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
        }
        /// <summary>
        /// Forwards to a different access-layer method than PutConfigurationData(scope, bytes);
        /// migration and the PutConfigurationdataByScope engine command use this one, while
        /// single-property writes use the other.
        /// </summary>
        public void PutConfigurationdataByScope(string scope, byte[] scopeValues)
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.PutConfigurationdataByScope: scope {0}", scope);

            try
            {
                if (scope == null)
                {
                    throw new Noah_E_NullArgumentPassedException("Put method recived a null argument");
                }
                setNoahCfgDatabaseAccesslayerReady();
                _NoahCfgAccesslayer.PutConfigurationdataByScope(scope, scopeValues);
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
        }
        

        public void UpdateConfigurrationDataById(int id, byte[] scopeValues)
        {
            try
            {
                setNoahCfgDatabaseAccesslayerReady();
                _NoahCfgAccesslayer.UpdateConfigurrationDataById(id, scopeValues);
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
        }
        /// <summary>
        /// Sets one property inside a scope's XML document. When nothing is stored for the scope, a
        /// new document with a Scope root and this single property is built; otherwise the stored
        /// bytes are loaded, the property is updated if an attribute of that name already exists or
        /// appended if not, and the whole document is written back. Writing Email to a scope
        /// already holding ProductName therefore leaves both properties.
        /// </summary>
        public void PutConfigurationData(string scope, string property, string value)
        {
            try
            {
                if (scope == null)
                {
                    throw new Noah_E_NullArgumentPassedException("Put method recived a null argument");
                }
                setNoahCfgDatabaseAccesslayerReady();
                // A count of 0 means nothing is stored for the scope, so there are no bytes to
                // load and InsertPropertyIntoDb builds the document from scratch.
                if (_NoahCfgAccesslayer.GetScopeCount(scope) == 0) 
                {
                    InsertPropertyIntoDb(scope, property, value);
                    return;
                }
                byte[] scopeValues = null;
                GetConfigurationData(scope, out scopeValues);
                XmlDocument doc = ByteToXMLDoc(scopeValues); 
                doc = AddPropertyToXMLDoc(doc, scope, property, value);
                scopeValues = XMLDocToByte(doc);
                this.PutConfigurationData(scope, scopeValues);
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
        }

        /// <summary>
        /// Backup cfg database
        /// </summary>
        /// <param name="destPath"></param>
        /// <returns></returns>
        public bool CreateBackUp(string destPath)
        {
            // Returns true when the access layer's backup succeeds; any failure is logged as fatal
            // and rethrown, so false is never returned.
            try
            {
                setNoahCfgDatabaseAccesslayerReady();
                _NoahCfgAccesslayer.CreateBackUp(destPath);
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
            return true;
        }
        /// <summary>
        /// Restore cfg database
        /// </summary>
        /// <param name="restorePath"></param>
        /// <returns></returns>
        public bool DbRestore(string restorePath)
        {
            try
            {
                // Only the directory part of the path is passed on: "C:\backup\cfg.json" becomes
                // "C:\backup".
                restorePath = Path.GetDirectoryName(restorePath);
                setNoahCfgDatabaseAccesslayerReady();              
                _NoahCfgAccesslayer.DbRestore(restorePath);
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
            return true;
        }

        /// <summary>
        /// With a null document, meaning nothing is stored, a new document with a Scope root and
        /// one Property node is created. Otherwise the top-level Scope element is located; if any
        /// Property node already carries an attribute named after the property, XmlHelper.Update is
        /// asked to set the new value and the document is returned at once, and if none does, a new
        /// Property node is added. A document with no Scope element comes back unchanged.
        /// </summary>
        private XmlDocument AddPropertyToXMLDoc(XmlDocument doc,string scope,string property, string value)
        {
            XmlNode scopeNode = null;
            string[] values = new string[1] { value };
            if (doc == null) // Empty database
            {
                doc = XmlHelper.CreateXmlDocument("Scope");
                scopeNode = doc.LastChild;
                XmlHelper.CreateChildNodes(scopeNode, "Property", property, values);
                return doc;
            }
            foreach (XmlNode nodeToCheck in doc.ChildNodes)
            {
                if (nodeToCheck.Name == "Scope")
                {
                    scopeNode = nodeToCheck;
                }
            }
            if (scopeNode != null)
            {
                foreach (XmlNode node in scopeNode.ChildNodes)
                {
                    if (node.Name == "Property")
                    {
                        // Check if property exist and update if so
                        foreach (XmlAttribute attribute in node.Attributes)
                        {
                            if (attribute.Name == property)
                            {
                                XmlHelper.Update(scopeNode.OwnerDocument, "Property", property, values[0]);
                                return doc;
                            }
                        }
                    }
                }

                // Property did not exist, insert new property
                XmlHelper.CreateChildNodes(scopeNode, "Property", property, values);
            }
            return doc;
        }
        // Byte[] To XmlDocument
        private XmlDocument ByteToXMLDoc(byte[] ScopeValues)
        {
            // XmlDocument.Load detects the encoding from the byte order mark or the declaration in
            // the bytes, so documents written by XMLDocToByte read back with the same encoding.
            using (MemoryStream ms = new MemoryStream(ScopeValues))
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(ms);
                return doc;
            }
        }

        /// <summary>
        /// Handles a scope with no stored data: AddPropertyToXMLDoc builds a fresh document from
        /// null, which is serialized and stored through PutConfigurationData(scope, bytes).
        /// </summary>
        private void InsertPropertyIntoDb(string scope, string property, string value)
        {
            XmlDocument doc = null;
            doc = AddPropertyToXMLDoc(doc,scope,property,value);
            byte[] scopeValues = XMLDocToByte(doc);
            this.PutConfigurationData(scope, scopeValues);
        }

        // XmlDocument To Byte[]
        private byte[] XMLDocToByte(XmlDocument doc)
        {
            // ToArray copies out exactly the bytes written, independent of the stream's internal
            // buffer capacity.
            using (MemoryStream data = new MemoryStream())
            {
                doc.Save(data);
                return data.ToArray();
            }
        }

        public void GetScopes(out string[] scopes)
        {
            scopes = null;

            try
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.GetScopes: ");
                _NoahCfgAccesslayer.GetScopes(out scopes);
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
        }


        /// <summary>
        /// Builds the list of modules described in the configuration that are missing from, or
        /// newer than, the installed modules passed in confDatas. A scope name with exactly one
        /// underscore yields a prefix, and a module is built from that prefix's _ProductName,
        /// _FileName and _BuildNumber scopes; it counts only when a _NewVersion scope also exists
        /// and all three values were found. Returns null when nothing qualifies.
        /// </summary>
        public Noah4Module[] GetUnInstalledModulesDef(Noah4Module[] confDatas)
        {
            Noah4Module[] res = null;
            List<Noah4Module> queryResult = new List<Noah4Module>();

            string[] scopes = null;
            try
            {
                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.GetUnInstalledModulesDef: ");

                _NoahCfgAccesslayer.GetScopes(out scopes);

                if (scopes != null)
                {
                    foreach (string s in scopes)
                    {
                        char[] c = { '_' };
                        // A prefix recurs once for each scope that uses it, so the same module is
                        // usually built several times; "LastNoahVersion_ProductName" and
                        // "LastNoahVersion_FileName" both yield "LastNoahVersion", and
                        // BuildUpdateList keeps only the first module of each name. Names with no
                        // underscore, or more than one, are skipped.
                        string[] p = s.Split(c);
                        if (p.Length == 2)
                        {
                            Noah4Module qr = new Noah4Module { BuildNo = null, FileName = null, Name = null };
                            CfgProperty[] cfps = GetConfigurationData(p[0] + "_ProductName");
                            // Only the first property of each scope is read, which matches the
                            // single-property scopes SaveToCfgDb writes.
                            if (cfps != null)
                                qr.Name = cfps[0].Value;
                            cfps = GetConfigurationData(p[0] + "_FileName");
                            if (cfps != null)
                                qr.FileName = cfps[0].Value;
                            cfps = GetConfigurationData(p[0] + "_BuildNumber");
                            if (cfps != null)
                                qr.BuildNo = cfps[0].Value;
                            // _NewVersion acts only as a marker: its value is never read, only
                            // whether the scope exists. SaveToCfgDb writes neither _BuildNumber
                            // nor _NewVersion, so the seeded defaults alone never produce a module
                            // here.
                            cfps = GetConfigurationData(p[0] + "_NewVersion");
                            if (cfps != null)
                            {
                                if (qr.BuildNo != null && qr.FileName != null && qr.Name != null)
                                    queryResult.Add(qr);
                            }
                        }

                    }
                }

                var requiredUpDates = BuildUpdateList(queryResult, confDatas);

                if (requiredUpDates != null)
                    res = requiredUpDates.ToArray();

                return res;
            }
            catch (Exception e)
            {
                log.Fatal(e);
                throw;
            }
            finally
            {
                if (log.IsDebugEnabled) log.DebugFormat("Leave NoahCfgDatabaseIF.GetUnInstalledModulesDef");
            }
        }

        /// <summary>
        /// Compares candidate modules with the installed ones by name. A candidate with no
        /// installed counterpart is added; one whose installed counterpart has a build number is
        /// added when its first three version parts are higher. Each name is added at most once,
        /// and an empty outcome, including a null confDatas, is returned as null rather than as an
        /// empty list.
        /// </summary>
        private List<Noah4Module> BuildUpdateList(List<Noah4Module> moduleList, Noah4Module[] confDatas)
        {
            List<Noah4Module> newModules = new List<Noah4Module>();
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.BuildUpdateList: Enter: ");

            if (confDatas != null)
            {
                List<Noah4Module> existingModules = new List<Noah4Module>(confDatas);
                if (moduleList != null)
                {
                    foreach (Noah4Module module in moduleList)
                    {
                        Noah4Module existingModule = existingModules.Find(item => (module.Name != null) && (item.Name == module.Name));
                        if (existingModule == null)
                        {
                            if (newModules.Find(item => item.Name == module.Name) == null)
                            {
                                if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.BuildUpdateList: Adding module: {0} version {1}", module.Name, module.BuildNo);
                                newModules.Add(module);
                            }
                        }
                        else
                        {
                            char[] c = { '.' };
                            if (existingModule.BuildNo != null)
                            {
                                string[] installedBuildNumberParts = module.BuildNo.Split(c);
                                string[] existingBuildNumberParts = existingModule.BuildNo.Split(c);
                                Version installedBuildNumber;
                                if (Version.TryParse(installedBuildNumberParts[0] + "." + installedBuildNumberParts[1] + "." + installedBuildNumberParts[2], out installedBuildNumber))
                                {
                                    Version existingBuildNumber;

                                    // If the installed number fails to parse, existingBuildNumber
                                    // stays null and Version.CompareTo(null) returns 1, so the
                                    // candidate counts as newer.
                                    Version.TryParse(existingBuildNumberParts[0] + "." + existingBuildNumberParts[1] + "." + existingBuildNumberParts[2], out existingBuildNumber);
                                    if (installedBuildNumber.CompareTo(existingBuildNumber) > 0 && newModules.Find(item => item.Name == module.Name) == null)
                                    {
                                        if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.BuildUpdateList: Adding module: {0} version {1}", module.Name, module.BuildNo);
                                        newModules.Add(module);
                                    }
                                }
                                
                                
                            }
                        }
                    }
                }
            }
            if (newModules.Count == 0) return null;
            return newModules;
        }

        /// <summary>
        /// Check calling assemlies key.
        /// </summary>
        /// <returns></returns>
        private bool ValidateCaller()
        {
            // Compares the public key token of the process's entry assembly with this assembly's
            // own token; a null entry token returns false, and matching tokens return true.
            byte[] keyToke = Assembly.GetEntryAssembly().GetName().GetPublicKeyToken();
            if (keyToke == null) return false;
            byte[] keyTokenLocal = Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
            return keyTokenLocal.SequenceEqual(keyToke);
        }

        //**********New functions for async, to avoid session timeout wait set again 
        public object SetTotalTime2(object data)
        {
            return _NoahCfgAccesslayer.SetTotalTimeSecondaryAsync(data);
        }

        /// <summary>
        /// This and GetTotalTimeSet2 check ValidateCaller first and return null when the tokens
        /// differ; SetTotalTime2 and IsTimeRunning2 forward to the access layer directly.
        /// </summary>
        public object RemoveTotalTime2()
        {
            if (!ValidateCaller()) return null;
            return _NoahCfgAccesslayer.RemoveTotalSecondaryTime();
        }

        public object GetTotalTimeSet2()
        {
            if (!ValidateCaller()) return null;
            return _NoahCfgAccesslayer.GetTotalTimeSecondarySet();
        }

        public bool IsTimeRunning2()
        {
            return _NoahCfgAccesslayer.IsTimeRunningSecondary();
        }

        #region "functions for async calls"

        /// <summary>
        /// Shape of the work StartJob runs asynchronously: one object in, one object out, with
        /// BeginInvoke and EndInvoke generated for the delegate type.
        /// </summary>
        internal delegate object AsyncMethodCaller(object input);

        /// <summary>
        /// Everything needed to finish or expire a job: the delegate for EndInvoke, the
        /// IAsyncResult returned by BeginInvoke, and the last time JobStatus polled it.
        /// </summary>
        internal class JobInfo
        {
            internal IAsyncResult iasyncresult;
            internal AsyncMethodCaller del;
            internal DateTime LastPingTime;
        }

        /// <summary>
        /// Starts del(a) on a thread-pool thread through BeginInvoke and returns a new GUID string
        /// as the job id. The job is registered with the current time as its last ping, so it
        /// survives five minutes without polling; the first call on an instance also starts the
        /// watcher thread.
        /// </summary>
        private string StartJob(AsyncMethodCaller del, object a)
        {
            if (log.IsDebugEnabled) log.DebugFormat("NoahCfgDatabaseIF.StartJob: ");

            if (watchJobs == null)
            {
                // Every 30 seconds the watcher removes, under lockJobs, each job not polled for
                // more than five minutes: a job last polled at time T disappears at the first
                // sweep after T plus five minutes, so by about T plus five and a half minutes.
                // Removal only forgets the job; the delegate keeps running and its result can no
                // longer be collected. Keys are gathered first and removed afterwards because a
                // Dictionary must not change while being enumerated.
                watchJobs = new Thread(() =>
                {
                    while (true)
                    {
                        try
                        {
                            Thread.Sleep(new TimeSpan(0, 0, 0, 30));
                            lock (lockJobs)
                            {
                                List<string> todelete = new List<string>();
                                foreach (var kvp in jobs)
                                {
                                    if (DateTime.Now.Subtract(kvp.Value.LastPingTime) > new TimeSpan(0, 0, 5, 0))
                                    {
                                        todelete.Add(kvp.Key);
                                    }
                                }
                                foreach (var td in todelete)
                                {
                                    if (log.IsDebugEnabled) log.DebugFormat("RemoveJob {0} due to timeout", td);
                                    jobs.Remove(td);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            log.Error(e);
                        }
                    }
                });
                watchJobs.IsBackground = true;
                watchJobs.Start();
            }

            string jobid = System.Guid.NewGuid().ToString();
            // The delegate starts before the job is registered; a job that finishes at once simply
            // waits in the table, completed, until FinishJob collects it.
            IAsyncResult ia = del.BeginInvoke(a, null, null);

            lock (lockJobs)
            {
                jobs.Add(jobid, new JobInfo { del = del, iasyncresult = ia, LastPingTime = DateTime.Now });
            }

            if (log.IsDebugEnabled) log.DebugFormat("StartJob {0}", jobid);

            return jobid;
        }

        /// <summary>
        /// Only drops the job from the table; the running delegate is not stopped, and an unknown
        /// id is ignored.
        /// </summary>
        private void CancelJob(string jobid)
        {
            if (log.IsDebugEnabled) log.DebugFormat("CancelJob {0}", jobid);

            lock (lockJobs)
            {
                if (!jobs.ContainsKey(jobid)) return;

                jobs.Remove(jobid);
            }
        }

        /// <summary>
        /// Removes the job under the lock, then calls EndInvoke outside it, so a job still running
        /// blocks only this caller until it ends while other job calls keep working. EndInvoke
        /// rethrows any exception the delegate threw. An unknown or expired id returns null, the
        /// same value a job whose result is null returns.
        /// </summary>
        private object FinishJob(string jobid)
        {
            if (log.IsDebugEnabled) log.DebugFormat("FinishJob {0}", jobid);

            JobInfo jobinfo;

            lock (lockJobs)
            {
                if (!jobs.ContainsKey(jobid)) return null;

                jobinfo = jobs[jobid];

                jobs.Remove(jobid);
            }

            return jobinfo.del.EndInvoke(jobinfo.iasyncresult);
        }

        /// <summary>
        /// Polling returns -1 for an unknown or expired id, 100 once the delegate has completed,
        /// and 0 while it is still running. Each successful poll refreshes LastPingTime, so a
        /// caller polling more often than every five minutes keeps its job from being expired by
        /// the watcher.
        /// </summary>
        private int JobStatus(string jobid)
        {
            if (log.IsDebugEnabled) log.DebugFormat("JobStatus {0}", jobid);

            JobInfo jobinfo;

            lock (lockJobs)
            {
                if (!jobs.ContainsKey(jobid))
                {
                    if (log.IsDebugEnabled) log.DebugFormat("JobStatus {0} Not found", jobid);

                    return -1;
                }

                jobinfo = jobs[jobid];
                // JobInfo is a class, so this write updates the entry held in the dictionary,
                // which the watcher reads on its next sweep.
                jobinfo.LastPingTime = DateTime.Now;
            }

            if (jobinfo.iasyncresult.IsCompleted)
            {
                if (log.IsDebugEnabled) log.DebugFormat("JobStatus {0} IsCompleted", jobid);

                return 100;
            }

            return 0;
        }
        
        #endregion
    }
}
