/*
 * Declares P/Invoke entry points for reading values from INI files and for querying a process's
 * basic information. ProcessExtensions.Parent passes a PROCESS_BASIC_INFORMATION by reference to
 * NtQueryInformationProcess and reads InheritedFromUniqueProcessId as the parent's ID.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ElleRia
{
    /// <summary>
    /// kernel32 and ntdll imports, only those ElleRia calls.
    /// </summary>
    internal static class WindowsNativeMethods
    {
        /// <summary>
        /// Returns the count of characters copied, without the terminating null; nSize must not
        /// exceed the builder's capacity.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, int nSize, string lpFileName);

        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        /// <summary>
        /// IntPtr fields give the right layout for both x86 and x64.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        /// <summary>
        /// Returns an NTSTATUS, where zero means success.
        /// </summary>
        [DllImport("ntdll.dll")]
        public static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);
    }
}
