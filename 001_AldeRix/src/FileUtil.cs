using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace AldeRix
{
    /// <summary>
    /// These helpers report failure by returning false instead of throwing.
    /// </summary>
    class FileUtil
    {
        private const uint FILE_ATTRIBUTE_HIDDEN = 0x00000002u;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080u;
        private const uint FILE_ATTRIBUTE_READONLY = 0x00000001u;
        private const uint FILE_ATTRIBUTE_SYSTEM = 0x00000004u;
        private const uint MOVEFILE_REPLACE_EXISTING = 1u;
        private const uint MOVEFILE_WRITE_THROUGH = 8u;

        public static bool MoveFile(string source, string destination)
        {
            // REPLACE_EXISTING overwrites the destination. WRITE_THROUGH makes the call return
            // only after the move is flushed to disk. A nonzero result means success.
            return WindowsNativeMethods.MoveFileEx(source, destination, MOVEFILE_REPLACE_EXISTING | MOVEFILE_WRITE_THROUGH) != 0;
        }

        public static bool CopyFile(string source, string destination)
        {
            try
            {
                // An existing destination is overwritten, and any exception becomes false.
                File.Copy(source, destination, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes file from system.
        /// </summary>
        /// <param name="fileName">File to be deleted</param>
        /// <returns>True if operation is successful, false if arguemnt is null or error occured</returns>
        public static bool DeleteFile(string fileName)
        {
            if (File.Exists(fileName))
            {
                // Attributes are reset first so read-only, hidden or system files can be deleted.
                // A missing file returns false without touching the disk.
                WindowsNativeMethods.SetFileAttributes(fileName, FILE_ATTRIBUTE_NORMAL);
                if (WindowsNativeMethods.DeleteFile(fileName) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static bool KillLockedProcessesAndMoveFile(string source, string destination)
        {
            // Processes holding the file are ended first so an open handle cannot block the move.
            ProcessUtil.KillLockedProcesses(source);
            return MoveFile(source, destination);
        }

        /// <summary>
        /// Kill the locked processes and delete file from system.
        /// </summary>
        /// <param name="fileName">file to be deleted</param>
        /// <returns>true if operation was successful, false if argument is null or error occured</returns>
        public static bool KillLockedProcessesAndDeleteFile(string fileName)
        {
            ProcessUtil.KillLockedProcesses(fileName);
            return DeleteFile(fileName);
        }

        /// <summary>
        /// Gets MD5 hash from file
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>True if the MD5 hash of the file was written to fileMD5, false if an error occured</returns>
        public static bool GetMD5HashFromFile(string fileName, ref StringBuilder fileMD5)
        {
            try
            {
                MD5 md5Provider = new MD5CryptoServiceProvider();
                byte[] retVal;
                // Read access only, so read-only files and files that others hold open for
                // reading can be hashed. The stream is closed even when reading fails partway.
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    retVal = md5Provider.ComputeHash(file);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < retVal.Length; i++)
                {
                    // "x2" writes each byte as two lowercase hex digits: 16 MD5 bytes give 32
                    // characters.
                    sb.Append(retVal[i].ToString("x2"));
                }
                // The caller's builder is replaced only on success and is left untouched on
                // failure.
                fileMD5 = sb;
                return true;
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
                return false;
            }
        }

        /// <summary>
        /// Gets SHA1 hash from file
        /// </summary>
        /// <param name="fileName">File name</param>
        /// <returns>True if the SHA1 hash of the file was written to fileSHA1, false if an error occured</returns>
        public static bool GetSHA1HashFromFile(string fileName, ref StringBuilder fileSHA1)
        {
            try
            {
                SHA1 sha1Provider = new SHA1CryptoServiceProvider();
                byte[] retVal;
                using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                    retVal = sha1Provider.ComputeHash(file);
                StringBuilder sb = new StringBuilder();
                foreach (var t in retVal)
                {
                    // SHA1's 20 bytes give 40 hex characters.
                    sb.Append(t.ToString("x2"));
                }
                fileSHA1 = sb;
                return true;
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.ToString());
                return false;
            }
        }
    }
}
