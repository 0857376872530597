using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace AldeRix
{
    /// <summary>
    /// What is kept about one quarantined file, in {FileId}.json beside {FileId}.bin.
    /// </summary>
    public class QuarantineInfo
    {
        public string FileId { get; set; }

        /// <summary>
        /// The original full path, where Recover puts the file back.
        /// </summary>
        public string FileName { get; set; }

        public string ThreatName { get; set; }

        public long FileSize { get; set; }

        public string QuarantineTime { get; set; }

        public string FileSHA1 { get; set; }
    }

    /// <summary>
    /// Each quarantined file is kept in the folder as {id}.bin, its bytes each XOR-ed with
    /// XorKey so that the threat no longer stands there as it was, with its QuarantineInfo beside
    /// it as {id}.json. The folder is passed in so callers can name another one.
    /// </summary>
    public static class Quarantine
    {
        private const byte XorKey = 0x5A;

        /// <summary>
        /// Made by the first Isolate; until then the quarantine window lists nothing.
        /// </summary>
        public static readonly string QuarantineDir = App.ProgramPath + "Quarantine\\";

        /// <summary>
        /// The info is written only after the .bin is written and the original deleted, so a
        /// failure leaves no entry. The hash is taken first; a file that can't be hashed is still
        /// isolated.
        /// </summary>
        public static bool Isolate(string filePath, string threatName, string quarantineDir)
        {
            try
            {
                var sbFileSHA1 = new StringBuilder();
                var info = new QuarantineInfo
                {
                    FileId = Guid.NewGuid().ToString("N"),
                    FileName = filePath,
                    ThreatName = threatName,
                    FileSize = new FileInfo(filePath).Length,
                    QuarantineTime = DateTime.Now.ToString(),
                    FileSHA1 = FileUtil.GetSHA1HashFromFile(filePath, ref sbFileSHA1) ? sbFileSHA1.ToString() : null
                };
                Directory.CreateDirectory(quarantineDir);
                var binPath = Path.Combine(quarantineDir, info.FileId + ".bin");
                File.WriteAllBytes(binPath, Xor(File.ReadAllBytes(filePath)));
                if (!FileUtil.KillLockedProcessesAndDeleteFile(filePath))
                {
                    File.Delete(binPath);
                    return false;
                }
                File.WriteAllText(Path.Combine(quarantineDir, info.FileId + ".json"), JsonConvert.SerializeObject(info));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Null when the entry has no readable info.
        /// </summary>
        public static QuarantineInfo LoadFileInfo(string fileId, string quarantineDir)
        {
            try
            {
                return JsonConvert.DeserializeObject<QuarantineInfo>(
                    File.ReadAllText(Path.Combine(quarantineDir, fileId + ".json")));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the file's bytes back to its original path, then drops the entry. A file already
        /// standing there is replaced.
        /// </summary>
        public static bool Recover(string fileId, string quarantineDir)
        {
            var info = LoadFileInfo(fileId, quarantineDir);
            if (info == null) return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(info.FileName));
                var binPath = Path.Combine(quarantineDir, fileId + ".bin");
                File.WriteAllBytes(info.FileName, Xor(File.ReadAllBytes(binPath)));
                File.Delete(binPath);
                File.Delete(Path.Combine(quarantineDir, fileId + ".json"));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static byte[] Xor(byte[] bytes)
        {
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] ^= XorKey;
            return bytes;
        }

        public static bool Delete(string fileId, string quarantineDir)
        {
            try
            {
                var deleted = FileUtil.DeleteFile(Path.Combine(quarantineDir, fileId + ".bin"));
                File.Delete(Path.Combine(quarantineDir, fileId + ".json"));
                return deleted;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
