using System.ComponentModel;
using Plugin.BLE.Abstractions.Contracts;

namespace Nautilus
{
    /// <summary>
    /// One row of the device list: the device, the caption of its button and whether the button
    /// is shown.
    /// </summary>
    public class DeviceBinding : INotifyPropertyChanged
    {
        IDevice _dev;
        public IDevice dev
        {
            get { return _dev; }
            set
            {
                if (object.Equals(_dev, value)) return;
                _dev = value;
                OnPropertyChanged("dev");
            }
        }

        string _conn;
        public string conn
        {
            get { return _conn; }
            set
            {
                if (_conn == value) return;
                _conn = value;
                OnPropertyChanged("conn");
            }
        }

        bool _isVisible;
        public bool isVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible == value) return;
                _isVisible = value;
                OnPropertyChanged("isVisible");
            }
        }

        public DeviceBinding(IDevice dev, string conn, bool isVisible)
        {
            _dev = dev;
            _conn = conn;
            _isVisible = isVisible;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
