using System.Collections.Generic;

namespace NoahCfgDatabaseInterface
{
    /// <summary>
    /// Representation of all tables NoahConfiguration database
    /// </summary>
    class Configuration
    {
        /// <summary>
        /// This whole object is serialized as indented JSON to the configuration file; renaming a
        /// field changes the file format.
        /// </summary>
        public int Version;
        /// <summary>
        /// Next ID handed out to a new CfgValues record; it is stored in the file so IDs stay
        /// unique across restarts.
        /// </summary>
        public int NextID;
        public List<CfgValues> CfgValues;
        public List<ConfigTable> ConfigTables;
    }
}
