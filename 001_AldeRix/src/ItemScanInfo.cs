/*
 * A bindable row model for one scanned item, a file or a process, exposing its path, icon, scan
 * fields and a state code through INotifyPropertyChanged. Setting ItemPath caches a GDI bitmap of
 * the path's associated icon, and FileIcon turns that bitmap into a fresh WPF image on each read.
 * Setting ItemState raises change events for the text and colour derived from it, and a
 * five-second timer re-raises the text event. Dispose stops that timer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

namespace AldeRix
{
    public class ItemScanInfo : INotifyPropertyChanged, IDisposable
    {
        private readonly DispatcherTimer _dispatcherTimer;
        private Bitmap _image;
        private string _itemPath;
        private int _itemState;

        /// <summary>
        /// Set once per instance from a new GUID, so two rows with the same path still have
        /// distinct ids.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString();

        public ItemScanInfo()
        {
            // A DispatcherTimer ticks on the dispatcher of the thread that constructs it, so the
            // instance should be created on the UI thread.
            _dispatcherTimer = new DispatcherTimer
            {
                Interval = new TimeSpan(0, 0, 0, 5)
            };

            // Bindings re-read ItemStateText every five seconds even when the state is unchanged,
            // so a new result from App.GetString appears without setting ItemState.
            _dispatcherTimer.Tick += delegate
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ItemStateText"));
            };

            _dispatcherTimer.Start();
        }

        public int ScanStatus { get; set; }

        public string ItemPath
        {
            get => _itemPath;
            set
            {
                _itemPath = value;

                // If no icon can be extracted, the previous image is kept. The bitmap is a copy, so
                // the icon is disposed at once.
                try
                {
                    using (var icon = Icon.ExtractAssociatedIcon(_itemPath))
                        _image = icon?.ToBitmap();
                }
                catch
                {
                    // ignored
                }
            }
        }

        public ITEMTYPE ItemType { get; set; }

        public string ScanResult { get; set; }

        public string DetectEngine { get; set; }

        public Brush StateColor
        {
            get
            {
                // Same codes as ItemStateText: 1 gives Green, 2 Blue and 3 Red, while 0, negatives
                // and any other value give DarkOrange, the unsolved colour.
                switch (_itemState)
                {
                    case 1:
                        return Brushes.Green;
                    case 2:
                        return Brushes.Blue;
                    case 3:
                        return Brushes.Red;
                    default:
                        return Brushes.DarkOrange;
                }
            }
        }

        public ImageSource FileIcon
        {
            get
            {
                // Any failure, including having no image, yields null, so the binding shows no
                // icon. The source copies the GDI bitmap that GetHbitmap makes, which is then
                // deleted.
                var hBitmap = IntPtr.Zero;
                try
                {
                    hBitmap = _image?.GetHbitmap() ?? IntPtr.Zero;
                    return Imaging.CreateBitmapSourceFromHBitmap(hBitmap,
                        IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                }
                catch
                {
                    return null;
                }
                finally
                {
                    WindowsNativeMethods.DeleteObject(hBitmap);
                }
            }
        }

        public int ItemState
        {
            get => _itemState;
            set
            {
                // There is no equality check, so assigning the current value still raises both
                // events. No event is raised for ItemState itself.
                _itemState = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ItemStateText"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("StateColor"));
            }
        }

        public string ItemStateText
        {
            get
            {
                switch (_itemState)
                {
                    case 1:
                        return App.GetString("ItemStateSolved");
                    case 2:
                        return App.GetString("ItemStateTrusted");
                    case 3:
                        return App.GetString("ItemStateFailed");
                    default:
                        return App.GetString("ItemStateUnsolved");
                }
            }
        }

        /// <summary>
        /// Until it is stopped, the running timer keeps raising events, and the dispatcher keeps
        /// the timer, and through its handler this object, reachable.
        /// </summary>
        public void Dispose()
        {
            _dispatcherTimer.Stop();
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Used by ItemType to tell whether the row stands for a file on disk or a running process.
    /// </summary>
    public enum ITEMTYPE
    {
        ITEM_FILE,
        ITEM_PROCESS
    }

    /// <summary>
    /// ScanStatus is an int that otherwise holds the engine's 0x2000 codes, so this is a constant
    /// and not an enum.
    /// </summary>
    public static class THREATSTATUS
    {
        public const int THREAT_NONE = 0;
    }
}
