/*
 * Gathers machine facts into public static fields. OSVersion is built only when GetOSVersion is
 * called, and Guid only when GenGUID is called, so both stay null until then. Guid joins the
 * serial number of the C: volume with total physical memory in megabytes, both read through native
 * Windows calls.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace AldeRix
{
    public static class OSUtil
    {
        public static string Guid;

        public static string OSVersion;

        public static void GetOSVersion()
        {
            // The architecture suffix follows the build with no separator, so Windows 10.0.19045
            // on a 64-bit OS gives "10.0.19045x64".
            OSVersion = string.Format("{0}.{1}.{2}{3}", System.Environment.OSVersion.Version.Major,
                System.Environment.OSVersion.Version.Minor,
                System.Environment.OSVersion.Version.Build, Is64BitOS()
                    ? "x64"
                    : "x86");
        }

        private static string GetDiskSerialNumber()
        {
            var volumeSerialNumber = new StringBuilder(256);
            var maximumComponentLength = new StringBuilder(256);
            uint serialNumber;
            uint maxComponentLength;
            uint fileSystemFlags;
            checked
            {
                // Buffer sizes are passed as capacity minus one, and checked makes any failed uint
                // conversion throw instead of wrapping.
                WindowsNativeMethods.GetVolumeInformation("c:\\", volumeSerialNumber,
                    (uint)volumeSerialNumber.Capacity - 1U,
                    out serialNumber, out maxComponentLength, out fileSystemFlags, maximumComponentLength,
                    (uint)maximumComponentLength.Capacity - 1U);
            }

            // The serial is rendered in decimal.
            return serialNumber.ToString();
        }

        private static ulong GetPhysicalMemorySize()
        {
            var memoryStatusEx = new WindowsNativeMethods.MEMORYSTATUSEX();
            checked
            {
                // GlobalMemoryStatusEx requires dwLength to hold the structure size before the
                // call.
                memoryStatusEx.dwLength =
                    (uint)Marshal.SizeOf(typeof(WindowsNativeMethods.MEMORYSTATUSEX));
                WindowsNativeMethods.GlobalMemoryStatusEx(ref memoryStatusEx);
                // Integer division truncates, so 17179869184 bytes gives 16384.
                return memoryStatusEx.ullTotalPhys / 1024UL / 1024UL;
            }
        }

        /// <summary>
        /// A serial of 1234 and 16384 MB yields "123416384".
        /// </summary>
        public static void GenGUID() =>
            Guid = string.Format("{0}{1}", GetDiskSerialNumber(), GetPhysicalMemorySize());

        private static bool DoesWin32MethodExist(string moduleName, string methodName)
        {
            var moduleHandle = WindowsNativeMethods.GetModuleHandle(moduleName);
            // GetModuleHandle does not load a module, so this is true only if the module is
            // already loaded and exports methodName.
            return moduleHandle != System.IntPtr.Zero &&
                   WindowsNativeMethods.GetProcAddress(moduleHandle, methodName) != System.IntPtr.Zero;
        }

        /// <summary>
        /// Reports the bitness of the operating system, not of the running process.
        /// </summary>
        public static bool Is64BitOS() => System.Environment.Is64BitOperatingSystem;
    }
}
