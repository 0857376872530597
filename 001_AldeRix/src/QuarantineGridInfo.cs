/*
 * Wraps a QuarantineInfo record so a data grid can show it as a row, exposing its fields as
 * display strings and adding a checkbox state. Null text fields are shown as "Undefined". Only
 * IsChecked raises PropertyChanged, so the grid refreshes for checkbox changes but not for edits
 * to the wrapped record.
 */
using System.ComponentModel;
using System.Windows;

namespace AldeRix {
    // pretty rough having to use an 'extra' class just for the datagrid setup, but we need checkboxes in the datagrid so..
    public class QuarantineGridInfo : INotifyPropertyChanged {
        bool _isChecked;
        /// <summary>
        /// Every Value2 getter reads this field, so it must be non-null before the grid binds.
        /// </summary>
        public QuarantineInfo _quarantineInfo;

        public QuarantineGridInfo(QuarantineInfo quarantineInfo, bool isChecked) {
            _quarantineInfo = quarantineInfo;
            _isChecked = isChecked;
        }

        public string Value2FilePath {
            get {
                return this._quarantineInfo.FileName ?? "Undefined";
            }
        }

        public string Value2ThreatName {
            get {
                return this._quarantineInfo.ThreatName ?? "Undefined";
            }
        }

        /// <summary>
        /// Unlike the other columns, this one has no "Undefined" fallback.
        /// </summary>
        public string Value2FileSize {
            get {
                return this._quarantineInfo.FileSize.ToString();
            }
        }

        public string Value2QuarantineTime {
            get {
                return this._quarantineInfo.QuarantineTime ?? "Undefined";
            }
        }

        public bool IsChecked {
            get {
                return _isChecked;
            }
            set {
                // The event fires on every set, even when the value is unchanged, with the literal
                // name "IsChecked".
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsChecked"));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
