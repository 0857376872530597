/*
 * Holds the state of one scan for WPF data binding: its targets, settings, timings, versions,
 * found threats and live progress. The observable setters raise PropertyChanged for the computed
 * properties that read them, so bound text and images refresh together. Those computed properties
 * map the integer Type and scan state codes to localized strings from App.GetString and to
 * relative image resources. Auto-properties and the ThreatList field raise no notifications, so a
 * binding to them keeps its first value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AldeRix
{
    public class ScanInfo : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public string ScanGuid { get; set; }
        /// <summary>
        /// Each target pairs an integer kind with a path; replacing the array notifies nothing.
        /// </summary>
        public (int Type, string Path)[] ScanTarget { get; set; }
        /// <summary>
        /// Starts empty, and adding threats to this plain List raises no change event.
        /// </summary>
        public List<ItemScanInfo> ThreatList = new List<ItemScanInfo>();

        private string _currentFile;
        private int _fileCount;
        private int _progress;
        private int _scanProgressState;
        private string _scanSummary;
        private int _type;

        /// <summary>
        /// Type 1 gives the quick-scan icon and 2 the full-scan icon; any other value, including
        /// the default 0, falls to the custom icon. Each read builds a new BitmapImage.
        /// </summary>
        public ImageSource ScanTypeImage {
            get {
                switch (Type)
                {
                    case 1:
                        return new BitmapImage(new Uri("Resource/QuickScan.png", UriKind.Relative));
                    case 2:
                        return new BitmapImage(new Uri("Resource/FullScan.png", UriKind.Relative));
                    default:
                        return new BitmapImage(new Uri("Resource/CustomScan.png", UriKind.Relative));
                }
            }
        }

        public int Type {
            get {
                return _type;
            }
            // Notifies only the two derived properties, not "Type" itself, and fires even when the
            // value is unchanged.
            set {
                _type = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ScanType"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ScanTypeImage"));
            }
        }

        /// <summary>
        /// Same mapping as ScanTypeImage, so an unset Type of 0 shows the custom-scan label.
        /// </summary>
        public string ScanType {
            get {
                switch (Type)
                {
                    case 1:
                        return App.GetString("ScanTypeQuickScan");
                    case 2:
                        return App.GetString("ScanTypeFullScan");
                    default:
                        return App.GetString("ScanTypeCustomScan");
                }
            }
        }

        public string ScanSummary {
            get {
                return _scanSummary;
            }
            set {
                _scanSummary = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ScanSummary"));
            }
        }

        public int Progress { 
            get {
                return _progress;
            } 
            // No range check is made; ProgressText just appends " %", so 42 shows as "42 %".
            set 
            { 
                _progress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Progress"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ProgressText"));
            } 
        }

        public string ProgressText { get { return Progress + " %"; } }

        public int FileCount {
            get { 
                return _fileCount; 
            } 
            set { 
                _fileCount = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("FileCount"));
            } 
        }

        public string CurrentFile { 
            get { 
                return _currentFile; 
            } 
            set { 
                _currentFile = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurrentFile"));
            } 
        }

        /// <summary>
        /// Raises change events for the three properties derived from the state, but none named
        /// "ScanProgressState".
        /// </summary>
        public int ScanProgressState { get { return _scanProgressState; } set { 
                _scanProgressState = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnScanProgressState"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("BtnScanProgressStateImg"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ScanProgressText"));
            } }

        /// <summary>
        /// Codes 1 to 4 mean running, paused, waiting and stopped; every other value, including 0,
        /// reads as finished.
        /// </summary>
        public string ScanProgressText { get { 
                switch (_scanProgressState)
                {
                    case 1:
                        return App.GetString("ScanInfoScanStateRunning");
                    case 2:
                        return App.GetString("ScanInfoScanStatePaused");
                    case 3:
                        return App.GetString("ScanInfoScanStateWaiting");
                    case 4:
                        return App.GetString("ScanInfoScanStateStopped");
                    default: 
                        return App.GetString("ScanInfoScanStateFinished");
                }
            } }

        /// <summary>
        /// Only a running scan (1) offers Pause and only a paused one (2) offers Resume. Every
        /// other state returns null, so the button shows no text.
        /// </summary>
        public string BtnScanProgressState { get {
                switch (_scanProgressState)
                {
                    case 1:
                        return App.GetString("ScanTaskMgrPageBtnPause");
                    case 2:
                        return App.GetString("ScanTaskMgrPageBtnResume");
                    default:
                        return null;
                }
            } }

        /// <summary>
        /// Uses the same two codes as the button label and returns null otherwise, leaving the
        /// button without an image.
        /// </summary>
        public ImageSource BtnScanProgressStateImg { get {
                switch (_scanProgressState)
                {
                    case 1:
                        return new BitmapImage(new Uri("Resource/Pause.png", UriKind.Relative));
                    case 2:
                        return new BitmapImage(new Uri("Resource/Resume.png", UriKind.Relative));
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Plain auto-properties; both stay DateTime.MinValue until assigned.
        /// </summary>
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        /// <summary>
        /// These scan options are stored as integers, and changing them notifies no binding.
        /// </summary>
        public int Scan_Log { get; set; }
        public int Scan_Heur { get; set; }
        public int Scan_Cloud { get; set; }
        public int Scan_AutoRemove { get; set; }
        public int Scan_ScanPriority { get; set; }
        public int Scan_EnhancedMode { get; set; }
        public int Scan_BackupBeforeResolve { get; set; }
        public string ProgramVersion { get; set; }
        public string VirusDBVersion { get; set; }
    }
}
