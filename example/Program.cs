using System;
using NoahCfgDatabaseInterface;
using NoahDataInterfaces;

namespace Example
{
    /// <summary>
    /// Does the host program's part: puts one property into a scope and prints the scope.
    /// Usage: Example.exe SCOPE PROPERTY VALUE
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            var cfgDatabase = new NoahCfgDatabaseIF();
            try
            {
                cfgDatabase.PutConfigurationData(args[0], args[1], args[2]);
                foreach (CfgProperty property in cfgDatabase.GetConfigurationData(args[0]))
                    Console.WriteLine("{0} = {1}", property.Property, property.Value);
            }
            finally
            {
                cfgDatabase.Dispose();
            }
        }
    }
}
