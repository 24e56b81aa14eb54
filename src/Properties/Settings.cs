using System.Configuration;

namespace NoahCfgDatabaseInterface.Properties
{
    /// <summary>
    /// Application settings of the library. NOAHCfgDatabaseConnectionString is the file name of
    /// the old SQL Server Compact database in ServerSettings.Instance.StgPath.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("NOAHCfgDatabase.sdf")]
        public string NOAHCfgDatabaseConnectionString
        {
            get { return (string)this["NOAHCfgDatabaseConnectionString"]; }
        }
    }
}
