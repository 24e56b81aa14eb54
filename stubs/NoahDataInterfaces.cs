// Stand-in for the program's shared data-interface and error libraries (namespaces
// NoahDataInterfaces, NoahDataInterfaces.Log, NoahDataInterfacesExt and NOAHErrorLib), which are
// not part of this repository. Only the types and members that the library uses are here.
using System;
using System.Collections.Generic;
using log4net;

namespace NoahDataInterfaces
{
    /// <summary>The configuration database interface that NoahCfgDatabaseIF implements.</summary>
    public interface INoah4CfgDatabase
    {
    }

    public class CfgProperty
    {
        public CfgProperty(string property, string value)
        {
            Property = property;
            Value = value;
        }

        public string Property { get; set; }
        public string Value { get; set; }
    }

    /// <summary>All records of one scope; index i of Values, Ids and Dates belongs to one record.</summary>
    public class CfgScopeValues
    {
        public CfgScopeValues(string scope, List<byte[]> values, List<int> ids, List<DateTime> dates)
        {
            Scope = scope;
            Values = values;
            Ids = ids;
            Dates = dates;
        }

        public string Scope { get; set; }
        public List<byte[]> Values { get; set; }
        public List<int> Ids { get; set; }
        public List<DateTime> Dates { get; set; }
    }

    public class Noah4Module
    {
        public string Name { get; set; }
        public string FileName { get; set; }
        public string BuildNo { get; set; }
    }

    public class NoahDatabaseException : Exception
    {
        public NoahDatabaseException(NOAHErrorLib.NOAHErrorType errorType) : base(errorType.ToString())
        {
            ErrorType = errorType;
        }

        public NOAHErrorLib.NOAHErrorType ErrorType { get; private set; }
    }
}

namespace NoahDataInterfaces.Log
{
    public static class NoahLogContext
    {
        public static readonly ILog log = LogManager.GetLogger(typeof(NoahLogContext));
    }
}

namespace NoahDataInterfacesExt
{
    public enum Noah4EngineCommandEnum
    {
        GetMediaTypes,
        GETUPDATECONFIGTABLE,
        PRINTTARGETVERSION,
        PUTUPDATECONFIGTABLE,
        PUTUPDATESTATUS,
        PUTUPDATETARGET,
        DeleteConfigurationDataByScope,
        DeleteConfigurationData,
        GetCfgConfigData,
        PutCfgConfigData,
        DeleteConfigurationDatabyId,
        GetAllConfigurationDataByScope,
        PutConfigurationdataByScope,
        UpdateConfigurrationDataById,
        GETSCOPEVALUES,
        PUTSCOPEVALUES,
        GetSystemLevelFileSize,
        PutSystemLevelFileChuncks,
        GetSystemHelperLevel,
        GetSystemHelperFile,
        GetSystemLevelFileChunk,
        GetSystemLevelFileChuncks,
        CREATEBACKUP,
        GETTEMPPATHALLUSERS,
        GetFileSize,
        PUTSYSTEMUPDATEFILE,
        GetSystemHelperVersion
    }

    public class Noah4EngineCommand
    {
        public Noah4EngineCommandEnum Command { get; set; }
        public object Data { get; set; }
    }

    public class Noah4ConfigData
    {
        public string DataType { get; set; }
        public int Key1 { get; set; }
        public int Key2 { get; set; }
        public byte[] Data;
    }

    public class Noah4ConfigurationDataByPropertyValue
    {
        public string Scope { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
    }

    /// <summary>One chunk, number ChunckNo of Chuncks, of the file FileName.</summary>
    public class SystemLevelFileValues
    {
        public string FileName { get; set; }
        public int ChunckNo { get; set; }
        public int Chuncks { get; set; }
        public byte[] Chunck { get; set; }
    }
}

namespace NOAHErrorLib
{
    public enum NOAHErrorType
    {
        NOAH_E_NULLARGUMENT
    }

    public class Noah_E_NullArgumentPassedException : Exception
    {
        public Noah_E_NullArgumentPassedException(string message) : base(message)
        {
        }
    }
}
