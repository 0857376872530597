/*
 * Scans one file and returns an ItemScanInfo whose status, result and engine show which check
 * decided the outcome. The checks run in a fixed order, and each return ends the scan: file
 * access, a size limit, the temporary trust path list, SHA-1 hashing, TrustList, the hash-keyed
 * result cache, and finally the native scanner. Only a native "Clean" verdict is added to the
 * cache, so any other outcome means a later call runs the native scan again.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace AldeRix
{
    public class Scan
    {
        /// <summary>
        /// ValidatePE's result is compared with FMT_UNKNOWN. The 0x2000 codes go into ScanStatus,
        /// and SCAN_FINISHED is the native scanner's status for a completed scan.
        /// </summary>
        public const int FMT_UNKNOWN = 0x1000;
        public const int SCAN_FINISHED = 0x2000;
        public const int SCAN_CAN_NOT_ACCESS = 0x2001;
        public const int SCAN_OUT_OF_SIZE = 0x2002;
        public const int SCAN_FILETYPE_NOT_SUPPORTED = 0x2003;

        public async Task<ItemScanInfo> ScanSingleFile(string strFileName, int iHeurLevel, int iCloudScanLevel)
        {
            System.IO.FileInfo tFileInfo;
            StringBuilder strSHA1 = null;
            long iFileLength = 0;
            // Reading Length queries the file system, so a missing or unreadable path fails here
            // and is reported as SCAN_CAN_NOT_ACCESS with result "none".
            try
            {
                tFileInfo = new System.IO.FileInfo(strFileName);
                iFileLength = tFileInfo.Length;
            }
            catch (Exception)
            {
                return new ItemScanInfo
                {
                    ScanStatus = SCAN_CAN_NOT_ACCESS,
                    ItemPath = strFileName,
                    ItemType = ITEMTYPE.ITEM_FILE,
                    ScanResult = "none",
                    DetectEngine = "none"
                };
            }

            // Files over 10 MiB (10,485,760 bytes) are skipped only when ValidatePE returns
            // FMT_UNKNOWN. For example, a 20 MB file gets SCAN_OUT_OF_SIZE only in that case, and
            // any other ValidatePE result lets it go on to scanning.
            if (iFileLength > 10 * 1024 * 1024)
                if (BeldaLinNativeMethods.ValidatePE(strFileName) == FMT_UNKNOWN)
                    return new ItemScanInfo
                    {
                        ScanStatus = SCAN_OUT_OF_SIZE,
                        ItemPath = strFileName,
                        ItemType = ITEMTYPE.ITEM_FILE,
                        ScanResult = "none",
                        DetectEngine = "none"
                    };

            // The temporary list is read under a reader guard and matched by exact, case-sensitive
            // path before any hashing is done.
            using (new ReaderGuard(App.TemporaryTrustListLock))
            {
                if (TemporaryTrustList.FilePath.Any(i => i == strFileName))
                    return new ItemScanInfo
                    {
                        ScanStatus = SCAN_FINISHED,
                        ItemPath = strFileName,
                        ItemType = ITEMTYPE.ITEM_FILE,
                        ScanResult = "Trusted",
                        DetectEngine = "none"
                    };
            }

            // A hashing failure is reported the same way as an unreadable file.
            if (!FileUtil.GetSHA1HashFromFile(strFileName, ref strSHA1))
                return new ItemScanInfo
                {
                    ScanStatus = SCAN_CAN_NOT_ACCESS,
                    ItemPath = strFileName,
                    ItemType = ITEMTYPE.ITEM_FILE,
                    ScanResult = "none",
                    DetectEngine = "none"
                };
            var SHA1Str = strSHA1.ToString();
            // The file's path and hash are both passed to TrustList.
            if (TrustList.CheckFileTrustListItem(strFileName, SHA1Str))
                return new ItemScanInfo
                {
                    ScanStatus = SCAN_FINISHED,
                    ItemPath = strFileName,
                    ItemType = ITEMTYPE.ITEM_FILE,
                    ScanResult = "Trusted",
                    DetectEngine = "none"
                };
            // The cache is keyed by SHA-1 alone, so a renamed copy of a cached file gets a hit,
            // and null means no entry. A cached "Clean" is reported with engine "none", and any
            // other cached verdict with "Cache".
            var szCachedResult = FileCache.CheckFileCacheListItem(SHA1Str);
            if (szCachedResult != null)
            {
                if (szCachedResult == "Clean")
                    return new ItemScanInfo
                    {
                        ScanStatus = SCAN_FINISHED,
                        ItemPath = strFileName,
                        ItemType = ITEMTYPE.ITEM_FILE,
                        ScanResult = szCachedResult,
                        DetectEngine = "none"
                    };
                return new ItemScanInfo
                {
                    ScanStatus = SCAN_FINISHED,
                    ItemPath = strFileName,
                    ItemType = ITEMTYPE.ITEM_FILE,
                    ScanResult = szCachedResult,
                    DetectEngine = "Cache"
                };
            }

            // The native scanner writes its verdict into this buffer, which starts with a capacity
            // of 64.
            var pResult = new StringBuilder(64);
            var scanStatus = BeldaLinNativeMethods.FileCheckDotNetWrapper(strFileName, iHeurLevel, iCloudScanLevel, pResult);
            var cacheNeeded = false;
            string scanResult;
            string detectEngine;
            // Only SCAN_FINISHED gives a verdict. Any other native status is passed through with
            // result and engine both "none".
            switch (scanStatus)
            {
                case SCAN_FINISHED:
                    scanResult = pResult.ToString();
                    switch (scanResult)
                    {
                        // "Unknown" and "Clean" both get engine "none", but only "Clean" is
                        // cached, so an unknown file is scanned natively again next time.
                        case "Unknown":
                        case "Clean":
                            detectEngine = "none";
                            cacheNeeded = (scanResult == "Clean");
                            break;
                        default:
                            // Checked in order, so "Heur:X!STK" is labeled Heuristic, not STK. Any
                            // verdict matching none of the checks is labeled Classic.
                            if (scanResult.StartsWith("Heur:"))
                                detectEngine = "Heuristic";
                            else if (scanResult.StartsWith("Cloud:"))
                                detectEngine = "Cloud";
                            else if (scanResult.EndsWith("!STK"))
                                detectEngine = "STK";
                            else
                                detectEngine = "Classic";
                            break;
                    }

                    break;
                default:
                    scanResult = "none";
                    detectEngine = "none";
                    break;
            }

            // The cache entry is written before the result is returned.
            if (cacheNeeded) await FileCache.AddFileCacheListItem(SHA1Str, scanResult);

            return new ItemScanInfo
            {
                ScanStatus = scanStatus,
                ItemPath = strFileName,
                ItemType = ITEMTYPE.ITEM_FILE,
                ScanResult = scanResult,
                DetectEngine = detectEngine
            };
        }
    }
}
