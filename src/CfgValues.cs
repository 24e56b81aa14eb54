using System;

namespace NoahCfgDatabaseInterface
{
    /// <summary>
    /// Representation a record of CfgValues Table
    /// </summary>
    class CfgValues
    {
        /// <summary>
        /// ID is assigned from Configuration.NextID when a record is added; scopes can also be
        /// looked up and deleted by it.
        /// </summary>
        public int ID;
        public string Scope;
        public DateTime LastModificationDate;
        public byte[] ScopeValue;
    }
}
