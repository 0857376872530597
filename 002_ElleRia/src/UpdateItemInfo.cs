/*
 * A bindable row that describes one update operation, with a new GUID string as its Id. Setting
 * Status, Type or Details raises PropertyChanged on every assignment, even when the value is
 * unchanged. Status and Type announce their derived properties, StatusImg and TypeDesp, rather
 * than themselves.
 */
using System;
using System.ComponentModel;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ElleRia
{
    public class UpdateItemInfo:INotifyPropertyChanged
    {
        public UpdateItemInfo()
        {
            // Id has only a getter, so this constructor is the one place it is set.
            Id = Guid.NewGuid().ToString();
        }

        private OperationStatus _status;
        private OperationType _type;
        private string _details;

        public string Id
        {
            get;
        }

        public OperationStatus Status
        {
            get => _status;
            set
            {
                _status = value;
                // Only StatusImg is announced, so a binding to Status itself gets no notice.
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusImg)));
            }
        }

        /// <summary>
        /// Each read builds a new BitmapImage from a relative resource path, and any status other
        /// than Processing or Error shows ok.png.
        /// </summary>
        public ImageSource StatusImg
        {
            get
            {
                switch (Status)
                {
                    case OperationStatus.Processing:
                        return new BitmapImage(new Uri("Resource/processing.png", System.UriKind.Relative));
                    case OperationStatus.Error:
                        return new BitmapImage(new Uri("Resource/error.png", System.UriKind.Relative));
                    default:
                        return new BitmapImage(new Uri("Resource/ok.png", System.UriKind.Relative));
                }
            }
        }

        public OperationType Type
        {
            get => _type;
            set
            {
                _type = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TypeDesp)));
            }
        }

        public string TypeDesp {
            get
            {
                // Wraps the enum member name in brackets. A value with no named member makes
                // GetName return null, which gives "[]".
                return $"[{Enum.GetName(typeof(OperationType), Type)}]";
            }
        }

        public string Details
        {
            get => _details;
            set
            {
                _details = value;
                this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Details)));
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
    }
}
