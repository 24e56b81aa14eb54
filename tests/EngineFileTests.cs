/*
 * Tests the engine's file commands against real files. Each test gets a new instance with a fresh
 * temp folder holding a 150000-byte file and its own configuration database object, and Dispose
 * frees both afterwards. The tests call Run from ConfigurationTests with a command and an argument
 * and check the result. They cover splitting a file into chunks and reading them back, storing
 * received chunks and joining them with a batch file, storing an update file as a new helper
 * version, and reporting sizes.
 */
using System;
using System.IO;
using System.Linq;
using NoahCfgDatabaseInterface;
using NoahDataInterfacesExt;
using NoahSystemCS_SharedLib;
using Xunit;
using static Tests.ConfigurationTests;

namespace Tests
{
    /// <summary>
    /// The engine's file and system-update commands. Paths are given as the engine gives them,
    /// with backslashes, which MONO_IOMAP=all lets through.
    /// </summary>
    public class EngineFileTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string bigFile;
        /// <summary>
        /// Bytes cycle through 0 to 250. Because 251 does not divide 65536, each chunk starts on a
        /// different byte, so reading the wrong chunk index fails the comparison.
        /// </summary>
        private readonly byte[] bigBytes = Enumerable.Range(0, 150000).Select(i => (byte)(i % 251)).ToArray();
        /// <summary>
        /// xUnit makes one instance per test, so every test has its own database object, and
        /// Dispose frees it.
        /// </summary>
        private readonly NoahCfgDatabaseIF cfgDatabase = new NoahCfgDatabaseIF();

        public EngineFileTests()
        {
            Directory.CreateDirectory(folder);
            bigFile = folder + "\\big.bin";
            File.WriteAllBytes(bigFile, bigBytes);
        }

        public void Dispose()
        {
            cfgDatabase.Dispose();
            // The recursive delete also removes the chunk and batch files that the tests write
            // into the folder.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void FileSizeCountsChunks()
        {
            File.WriteAllBytes(folder + "\\small.bin", new byte[65536]);

            // 150000 bytes span three 65536-byte chunks, so the count is 3. A file of exactly one
            // chunk gives 0, and a missing file gives -1.
            Assert.Equal(3, Run(cfgDatabase, Noah4EngineCommandEnum.GetSystemLevelFileSize, bigFile));
            Assert.Equal(0, Run(cfgDatabase, Noah4EngineCommandEnum.GetSystemLevelFileSize, folder + "\\small.bin"));
            Assert.Equal(-1, Run(cfgDatabase, Noah4EngineCommandEnum.GetSystemLevelFileSize, folder + "\\missing.bin"));
        }

        [Fact]
        public void FileChunkIsTheNumberedPart()
        {
            var chunk = (byte[])Run(cfgDatabase, Noah4EngineCommandEnum.GetSystemLevelFileChunk, "1;" + bigFile);

            // Chunk numbers start at zero, so chunk 1 holds bytes 65536 to 131071.
            Assert.Equal(bigBytes.Skip(65536).Take(65536), chunk);
        }

        [Fact]
        public void CollectCommandJoinsTheChunksInOrder()
        {
            var command = (string)Run(cfgDatabase, Noah4EngineCommandEnum.GetSystemLevelFileChuncks, bigFile);

            // The command names each chunk by the file's bare name with its index appended, and
            // the same text is saved as batch.bat next to the file.
            Assert.Equal("Copy /b big.bin0+big.bin1+big.bin2 \"big.bin\"", command);
            Assert.Equal(command, File.ReadAllText(folder + "\\batch.bat"));
        }

        [Fact]
        public void ReceivedChunksAreStoredUnderTheirNumberAndJoinedInOrder()
        {
            // The folder is shared machine-wide data, not the per-test temp folder, so the finally
            // block must remove it.
            string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PRIVEVEX\\Noah\\SystemUpdate\\Data");
            string tempFileName = dataFolder + "\\update.bin";
            Directory.CreateDirectory(dataFolder);
            File.WriteAllText(dataFolder + "\\leftover.txt", "");
            try
            {
                for (int chunk = 0; chunk < 11; chunk++)
                    Run(cfgDatabase, Noah4EngineCommandEnum.PutSystemLevelFileChuncks,
                        new SystemLevelFileValues { FileName = "update.bin", ChunckNo = chunk, Chuncks = 12, Chunck = new byte[] { 5, (byte)chunk } });
                // Each chunk is stored under the file's name plus its number, so "update.bin1"
                // holds { 5, 1 }.
                Assert.Equal(new byte[] { 5, 1 }, File.ReadAllBytes(tempFileName + 1));

                // The last chunk writes the batch file that joins them, which cannot run here.
                Assert.ThrowsAny<Exception>(() => Run(cfgDatabase, Noah4EngineCommandEnum.PutSystemLevelFileChuncks,
                    new SystemLevelFileValues { FileName = "update.bin", ChunckNo = 11, Chuncks = 12, Chunck = new byte[] { 5, 11 } }));
                // Each chunk path is quoted and followed by a space, then the parts are joined
                // with "+" in order from 0 to 11.
                string chunks = string.Join("+", Enumerable.Range(0, 12).Select(n => "\"" + tempFileName + n + "\" "));
                Assert.Equal("Copy /b " + chunks + " \"" + tempFileName + "\"", File.ReadLines(dataFolder + "\\batch.bat").First());
            }
            finally
            {
                Directory.Delete(dataFolder, true);
            }
        }

        [Fact]
        public void SystemUpdateFileIsStoredAsTheNextExternalVersion()
        {
            // The level is read first, so the check holds whatever level the database already had.
            var before = (int)Run(cfgDatabase, Noah4EngineCommandEnum.GetSystemHelperLevel, null);

            Run(cfgDatabase, Noah4EngineCommandEnum.PUTSYSTEMUPDATEFILE, bigFile);

            // Storing the update consumes the source file.
            Assert.False(File.Exists(bigFile));
            Assert.Equal(before + 1, Run(cfgDatabase, Noah4EngineCommandEnum.GetSystemHelperLevel, null));
            var version = (SystemUpdateHelperVersion)Run(cfgDatabase, Noah4EngineCommandEnum.GetSystemHelperVersion, null);
            Assert.True(version.IsExternalVersion);
            Assert.Equal(before + 1, version.Version);
            // The command takes the version number and returns the path of a copy, which the test
            // deletes afterwards.
            var copy = (string)Run(cfgDatabase, Noah4EngineCommandEnum.GetSystemHelperFile, before + 1);
            Assert.Equal(bigBytes, File.ReadAllBytes(copy));
            File.Delete(copy);
        }

        [Fact]
        public void TempPathAndFileSize()
        {
            Assert.True(Directory.Exists((string)Run(cfgDatabase, Noah4EngineCommandEnum.GETTEMPPATHALLUSERS, null)));
            // GetFileSize returns the byte length as a long, unlike the chunk count above.
            Assert.Equal(150000L, Run(cfgDatabase, Noah4EngineCommandEnum.GetFileSize, bigFile));
        }
    }
}
