/*
 * Exposes five native functions (clearing and loading a virus database, setting client details,
 * checking a file and validating a PE file) through wrappers that pick the 64-bit or 32-bit DLL
 * set from the process bitness on every call. Each wrapper forwards its arguments and return value
 * unchanged to a nested class of P/Invoke declarations. Four functions come from BeldaLin_FC.dll
 * and one from BeldaLin_FI.dll. The DLL paths are relative, so whether they are found depends on
 * the DLL search path; DBUtil.LoadDB sets the current directory to App.ProgramPath before loading.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AldeRix
{
    static public class BeldaLinNativeMethods
    {
        static public int ClearVirusDB()
        {
            // P/Invoke binds on first call, so only the DLL matching the running process's bitness
            // is ever loaded; loading the other would fail with a bad image format.
            if (Environment.Is64BitProcess == true)
            {
                return (X64Methods.ClearVirusDB());
            }
            else
            {
                return (X86Methods.ClearVirusDB());
            }
        }

        static public int LoadVirusDB()
        {
            if (Environment.Is64BitProcess == true)
            {
                return (X64Methods.LoadVirusDB());
            }
            else
            {
                return (X86Methods.LoadVirusDB());
            }
        }

        /// <summary>
        /// All four strings are marshalled as ANSI, so characters outside the current code page
        /// cannot reach the native side exactly.
        /// </summary>
        static public void SetBasicInfo(string strAppVer, string strGUID, string strOSVersion, string strCloudQueryBaseURL)
        {
            if (Environment.Is64BitProcess == true)
            {
                X64Methods.SetBasicInfo(strAppVer, strGUID, strOSVersion, strCloudQueryBaseURL);
            }
            else
            {
                X86Methods.SetBasicInfo(strAppVer, strGUID, strOSVersion, strCloudQueryBaseURL);
            }
        }

        /// <summary>
        /// strResult is a caller-allocated buffer that the native code fills as an ANSI string,
        /// while the file name is passed as UTF-16; the caller must give the StringBuilder enough
        /// capacity, since the native side can only write up to that size.
        /// </summary>
        static public int FileCheckDotNetWrapper(string wstrFileName, int iHeurLevel, int iCloudScanLevel, StringBuilder strResult)
        {
            if (Environment.Is64BitProcess == true)
            {
                return (X64Methods.FileCheckDotNetWrapper(wstrFileName, iHeurLevel, iCloudScanLevel, strResult));
            }
            else
            {
                return (X86Methods.FileCheckDotNetWrapper(wstrFileName, iHeurLevel, iCloudScanLevel, strResult));
            }
        }

        /// <summary>
        /// With no MarshalAs, CharSet.Auto sends wstrFileName as UTF-16 on current Windows.
        /// </summary>
        static public int ValidatePE(string wstrFileName)
        {
            if (Environment.Is64BitProcess == true)
            {
                return (X64Methods.ValidatePE(wstrFileName));
            }
            else
            {
                return (X86Methods.ValidatePE(wstrFileName));
            }
        }

        /// <summary>
        /// No calling convention is given here; on x64 there is only one, so the setting would not
        /// matter.
        /// </summary>
        static internal class X64Methods
        {
            /// <summary>
            /// Functions are bound by export ordinal, not name, so each "#n" must match the DLL's
            /// export table; the C# method names play no part in binding.
            /// </summary>
            [DllImport("x64\\BeldaLin_FC.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "#1")]
            public static extern int ClearVirusDB();

            [DllImport("x64\\BeldaLin_FC.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "#4")]
            public static extern int LoadVirusDB();

            [DllImport("x64\\BeldaLin_FC.dll", CharSet = CharSet.Ansi, SetLastError = true, EntryPoint = "#5")]
            public static extern void SetBasicInfo([MarshalAs(UnmanagedType.LPStr)] string strAppVer, [MarshalAs(UnmanagedType.LPStr)] string strGUID, [MarshalAs(UnmanagedType.LPStr)] string strOSVersion, [MarshalAs(UnmanagedType.LPStr)] string strCloudQueryBaseURL);

            [DllImport("x64\\BeldaLin_FC.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "#3")]
            public static extern int FileCheckDotNetWrapper([MarshalAs(UnmanagedType.LPWStr)] string wstrFileName, int iHeurLevel, int iCloudScanLevel, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strResult);

            /// <summary>
            /// ValidatePE lives in BeldaLin_FI.dll, not in BeldaLin_FC.dll.
            /// </summary>
            [DllImport("x64\\BeldaLin_FI.dll", CharSet = CharSet.Auto, SetLastError = true, EntryPoint = "#2")]
            public static extern int ValidatePE(string wstrFileName);
        }

        /// <summary>
        /// Cdecl must match how the 32-bit DLL exports these functions; a mismatch would unbalance
        /// the stack after each call.
        /// </summary>
        static internal class X86Methods
        {
            [DllImport("x86\\BeldaLin_FC.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "#1")]
            public static extern int ClearVirusDB();

            [DllImport("x86\\BeldaLin_FC.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "#4")]
            public static extern int LoadVirusDB();

            [DllImport("x86\\BeldaLin_FC.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "#5")]
            public static extern void SetBasicInfo([MarshalAs(UnmanagedType.LPStr)] string strAppVer, [MarshalAs(UnmanagedType.LPStr)] string strGUID, [MarshalAs(UnmanagedType.LPStr)] string strOSVersion, [MarshalAs(UnmanagedType.LPStr)] string strCloudQueryBaseURL);

            [DllImport("x86\\BeldaLin_FC.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "#3")]
            public static extern int FileCheckDotNetWrapper([MarshalAs(UnmanagedType.LPWStr)] string wstrFileName, int iHeurLevel, int iCloudScanLevel, [MarshalAs(UnmanagedType.LPStr)] StringBuilder strResult);

            [DllImport("x86\\BeldaLin_FI.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl, SetLastError = true, EntryPoint = "#2")]
            public static extern int ValidatePE(string wstrFileName);
        }
    }
}
