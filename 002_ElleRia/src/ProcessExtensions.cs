using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ElleRia
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// The process that started this one. GetProcessById throws ArgumentException when that
        /// process has already ended.
        /// </summary>
        public static Process Parent(this Process process)
        {
            var info = new WindowsNativeMethods.PROCESS_BASIC_INFORMATION();
            // Class 0 is ProcessBasicInformation.
            WindowsNativeMethods.NtQueryInformationProcess(process.Handle, 0, ref info, Marshal.SizeOf(info), out _);
            return Process.GetProcessById(info.InheritedFromUniqueProcessId.ToInt32());
        }
    }
}
