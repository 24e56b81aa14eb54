using System;

namespace NoahCfgDatabaseInterface
{
    /// <summary>
    /// Representation a record of ConfigTable Table
    /// </summary>
    class ConfigTable
    {
        /// <summary>
        /// A ConfigTable record is identified by DataType, key1 and key2 together; Put updates an
        /// existing match instead of adding a second one.
        /// </summary>
        public string DataType;
        public int key1;
        public int key2;
        public DateTime LastModificationDate;
        public byte[] Data;
    }
}
