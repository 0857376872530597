/*
 * Declares the Win32 entry points the program calls directly: INI profile reads and writes, file
 * move, attribute and delete calls, volume and memory queries, module and export lookup, and GDI
 * handle release. Each import sets SetLastError, so after a failed call Marshal.GetLastWin32Error
 * gives the reason.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AldeRix
{
    /// <summary>
    /// kernel32 and gdi32 imports, in the forms their callers use. The BOOL results come back as
    /// int, with 0 meaning failure.
    /// </summary>
    static public class WindowsNativeMethods
    {
        /// <summary>
        /// Returns the number of characters copied, not counting the terminating null; nSize must
        /// not exceed the StringBuilder's capacity.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        /// <summary>
        /// Gives nDefault when the key is missing.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// dwFlags takes MOVEFILE_* bits; a null new name with the delay-until-reboot bit marks the
        /// file for deletion at restart.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int MoveFileEx(string lpExistingFileName, string lpNewFileName, uint dwFlags);

        /// <summary>
        /// The value replaces every existing attribute; it does not add to them.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int SetFileAttributes(string lpFileName, uint dwFileAttributes);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DeleteFile(string lpFileName);

        /// <summary>
        /// Both buffer sizes are counted in characters.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetVolumeInformation(string lpRootPathName, StringBuilder lpVolumeNameBuffer, uint nVolumeNameSize, out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out uint lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, uint nFileSystemNameSize);

        /// <summary>
        /// Fails unless lpBuffer.dwLength is set to the structure's size before the call.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern int GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr GetModuleHandle(string lpModuleName);

        /// <summary>
        /// Export names are ANSI only; there is no wide form of GetProcAddress.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        /// <summary>
        /// A GDI handle that is never deleted counts against the process's GDI handle limit.
        /// </summary>
        [DllImport("gdi32", SetLastError = true)]
        public static extern int DeleteObject(IntPtr hObject);

        [StructLayout(LayoutKind.Sequential)]
        public struct MEMORYSTATUSEX
        {
            /// <summary>
            /// Set to 64 for this layout: two uints (8 bytes) plus seven ulongs (56 bytes).
            /// </summary>
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }
    }
}
