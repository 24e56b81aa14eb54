/*
 * Declares what a configuration store must offer under three kinds of key. A scope name holds one
 * whole byte array, or several records with ids and modification times. A data type with two
 * integer keys holds one byte array. The rest is upkeep: backup, restore, repair and the secondary
 * time flags. Most reads hand their results back through out parameters rather than return values.
 */
using System;
using System.Collections.Generic;

namespace NoahCfgDatabaseInterface
{
    /// <summary>
    /// The store behind NoahCfgDatabaseIF: the JSON file (NoahCfgJsonAccesslayer) or the old SQL
    /// Server Compact database (NoahCfgDatabaseAccesslayer).
    /// </summary>
    interface INoahCfgAccesslayer
    {
        void DeleteConfigurationData(string dataType, int key1, int key2);
        void DeleteConfigurationData(string scope);
        void DeleteConfigurationDatabyId(int id);
        void GetConfigurationData(string scope, out byte[] scopeValues);
        void GetConfigurationData(string dataType, int key1, int key2, out byte[] data);
        /// <summary>
        /// The three lists are filled in step, one entry per stored record of the scope.
        /// </summary>
        void GetAllConfigurationDataByScope(string scope, out List<byte[]> scopeValues, out List<int> ids, out List<DateTime> lastMods);
        int GetScopeCount(string scope);
        int UpdateConfigurrationDataById(int id, byte[] scopeValues);
        void PutConfigurationData(string scope, byte[] scopeValues);
        void PutConfigurationdataByScope(string scope, byte[] scopeValue);
        void PutConfigurationData(string dataType, int key1, int key2, byte[] data);
        void GetScopes(out string[] scopes);
        object DbRepair(object o);
        bool CreateBackUp(string destPath);
        bool DbRestore(string restorePath);
        object SetTotalTimeSecondaryAsync(object data);
        object RemoveTotalSecondaryTime();
        object GetTotalTimeSecondarySet();
        bool IsTimeRunningSecondary();
        void GetCfgTableValues(out List<string> scopes, out List<byte[]> scopeValues);
        void GetConfigTableValues(out List<string> dataTypes, out List<int> keys1, out List<int> keys2, out List<byte[]> data);
    }
}
