/*
 * Splits a file into in-memory byte chunks of a fixed size and builds a Windows "Copy /b" command
 * that joins numbered chunk files back into the original name. GetNumberOfFileChunks only counts
 * the chunks. GetFileChunk and GetCollectCommand each call SplitFile first, which rebuilds
 * _FileChunks and the '+'-joined name list that the command uses. Paths are split at the last
 * backslash.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace NoahCfgDatabaseInterface
{
    class SmartFileSplitter : IDisposable
    {
        /// <summary>
        /// Chunk size in KB; 64 * 1024 gives 65536 bytes per chunk.
        /// </summary>
        private int _PackageSize = 64;
        /// <summary>
        /// Holds the chunks from the last SplitFile call that actually split a file. It is null
        /// before that, and is left as it was when a later file fits in one chunk or cannot be
        /// read.
        /// </summary>
        public List<byte[]> _FileChunks;
        /// <summary>
        /// Chunk names joined with '+', for example "a.bin0+a.bin1+a.bin2".
        /// </summary>
        private string _Tempfilenames;
        public SmartFileSplitter()
        {
        }
        /// <summary>
        /// Returns 0 when the file fits in a single chunk and -1 when it cannot be opened or
        /// measured.
        /// </summary>
        public int GetNumberOfFileChunks(string fileName)
        {
            return CalculateSize(fileName);
        }

        /// <summary>
        /// The whole file is re-read and re-split on every call. chunkNo is zero-based.
        /// </summary>
        public byte[] GetFileChunk(string fileName, int chunkNo)
        {
            try
            {
                SplitFile(fileName);
                return _FileChunks[chunkNo];
            }
            catch (Exception)
            {
                throw;
            }
        }

        public string GetCollectCommand(string fileName)
        {
            SplitFile(fileName);
            string PathName = fileName.Substring(0, fileName.LastIndexOf("\\"));
            string Name = fileName.Substring(fileName.LastIndexOf("\\") + 1);
            // Creates or overwrites batch.bat in the source file's folder; the using block closes
            // the writer.
            StreamWriter SW = new StreamWriter(PathName + "\\batch.bat");
            string CollectComStr = string.Empty ;
            using (SW)
            {
                StringBuilder AppendingStr = new StringBuilder();
                // For a 200 KB file C:\d\a.bin this gives: Copy /b a.bin0+a.bin1+a.bin2+a.bin3
                // "a.bin".
                AppendingStr.Append("Copy /b " + _Tempfilenames + " \"" + Name + "\"");
                CollectComStr = AppendingStr.ToString();
                SW.Write(AppendingStr.ToString());
            }
            return CollectComStr;
        }
         
        /// <summary>
        /// Every exception is caught and ignored, so callers cannot tell a failed split from a file
        /// that needed no split.
        /// </summary>
        public void SplitFile(string fileName)
        {
            try
            {
                FileStream fileStreamObj = new FileStream(fileName, FileMode.Open, FileAccess.Read);

                // The package size (while spliting the file. it will be in KB)
                int sizeOfEachFile = _PackageSize * 1024;

                // If The Package size is more that file, then no need to split file
                if (sizeOfEachFile >= fileStreamObj.Length)
                {
                    fileStreamObj.Close();
                    return;
                }

                int numberOfChunks, remainingSize;
                // A length above int.MaxValue makes int.Parse throw, and that exception is
                // swallowed below. For 204800 bytes the division gives 3 full chunks with 8192
                // left over, so 4 chunks in all.
                numberOfChunks = int.Parse(fileStreamObj.Length.ToString()) / sizeOfEachFile;
                remainingSize = int.Parse(fileStreamObj.Length.ToString()) % sizeOfEachFile;


                if (remainingSize > 0)
                {
                    numberOfChunks++;
                }

                byte[] data = null;
                string Name = fileName.Substring(fileName.LastIndexOf("\\") + 1);
                string PathName = fileName.Substring(0, fileName.LastIndexOf("\\"));

                _FileChunks = new List<byte[]>( numberOfChunks);

                for (int i = 0; i < numberOfChunks; i++)
                {

                    // Only the last chunk is sized to the remainder; every earlier chunk takes a
                    // full sizeOfEachFile.
                    if (remainingSize > 0 && i == numberOfChunks - 1)
                    {
                        data = new byte[remainingSize];
                        fileStreamObj.Read(data, 0, remainingSize);
                    }
                    else
                    {
                        data = new byte[sizeOfEachFile];
                        fileStreamObj.Read(data, 0, sizeOfEachFile);
                    }


                    _FileChunks.Add(data);
                    // The chunks are named as the file followed by their number, joined with '+'
                    // for the copy command.
                    _Tempfilenames = (i == 0 ? "" : _Tempfilenames + "+") + Name + i;

                }
                fileStreamObj.Close();
            }
            catch (FileNotFoundException)
            {
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Repeats SplitFile's arithmetic on the length alone, without reading any data.
        /// </summary>
        private int CalculateSize(string fileName)
        {
            try
            {
                    FileStream fileStreamObj = new FileStream(fileName, FileMode.Open, FileAccess.Read);

                // The package size (size of each file); It will be in KB
                int sizeOfEachFile = _PackageSize * 1024;

                if (sizeOfEachFile >= fileStreamObj.Length)
                {
                    fileStreamObj.Close();
                    return 0;
                }

                int numberOfChunks, remainingSize;
                numberOfChunks = int.Parse(fileStreamObj.Length.ToString()) / sizeOfEachFile;
                remainingSize = int.Parse(fileStreamObj.Length.ToString()) % sizeOfEachFile;


                if (remainingSize > 0)
                {
                    numberOfChunks++;
                }

                fileStreamObj.Close();

                return numberOfChunks;
            }
            catch (FileNotFoundException)
            {
                return -1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        #region IDisposable Members

        /// <summary>
        /// Nothing to release, because each method closes its own stream.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion
    }
}
