using System.IO;
using System.Text;
using AldeRix;
using Xunit;

namespace AldeRix.Tests
{
    /// <summary>
    /// The SHA-1 text is what the trust list, the file cache and the quarantine compare, so its
    /// form (40 lowercase hex digits) is part of every stored entry.
    /// </summary>
    public class FileUtilTests
    {
        [Fact]
        public void HashesAreLowercaseHexTextOfTheFileContent()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            var sbFileSHA1 = new StringBuilder();
            var sbFileMD5 = new StringBuilder();

            Assert.True(FileUtil.GetSHA1HashFromFile(path, ref sbFileSHA1));
            Assert.True(FileUtil.GetMD5HashFromFile(path, ref sbFileMD5));
            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", sbFileSHA1.ToString());
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", sbFileMD5.ToString());
            File.Delete(path);
        }

        [Fact]
        public void HashOfAMissingFileFailsAndLeavesTheBuilderAsItWas()
        {
            var sbFileSHA1 = new StringBuilder("kept");

            Assert.False(FileUtil.GetSHA1HashFromFile(Path.Combine(Path.GetTempPath(), "missing-file.bin"), ref sbFileSHA1));
            Assert.Equal("kept", sbFileSHA1.ToString());
        }

        /// <summary>
        /// A file that another stream holds without sharing can't be read; Scan reports it as not
        /// accessible.
        /// </summary>
        [Fact]
        public void HashOfAFileHeldOpenWithoutSharingFails()
        {
            var path = Path.GetTempFileName();
            var sbFileSHA1 = new StringBuilder();
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.False(FileUtil.GetSHA1HashFromFile(path, ref sbFileSHA1));
            }

            File.Delete(path);
        }

        [Fact]
        public void FileHeldOpenForReadingByAnotherStreamIsHashed()
        {
            var path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            var sbFileSHA1 = new StringBuilder();
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                Assert.True(FileUtil.GetSHA1HashFromFile(path, ref sbFileSHA1));
            }

            Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", sbFileSHA1.ToString());
            File.Delete(path);
        }
    }
}
