using NoahCfgDatabaseInterface;
using NoahDataInterfaces;
using Xunit;

// NoahCfgDatabaseIF works on process-wide singletons and a mutex: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void PropertyPutIntoScopeIsReadBack()
        {
            using (var cfgDatabase = new NoahCfgDatabaseIF())
            {
                cfgDatabase.DeleteConfigurationData("Tests_ReadBack");
                cfgDatabase.PutConfigurationData("Tests_ReadBack", "Colour", "blue");

                CfgProperty[] properties = cfgDatabase.GetConfigurationData("Tests_ReadBack");

                Assert.Single(properties);
                Assert.Equal("Colour", properties[0].Property);
                Assert.Equal("blue", properties[0].Value);
            }
        }
    }
}
