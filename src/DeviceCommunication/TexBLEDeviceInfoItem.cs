/*
 * Holds one device's name, address, signal-strength reading and status colour as an item for WPF
 * binding; each property setter stores its value and then raises PropertyChanged with that
 * property's name.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace LogReader.DeviceCommunication
{
    class TexBLEDeviceInfoItem : INotifyPropertyChanged
    {
        private string _DeviceName;
        private Color _StatusIndicatorColor;
        private ulong _DeviceAddress;
        private Int16 _RSSI;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises the event only when a handler is attached and a name is given; a null name is
        /// silently dropped.
        /// </summary>
        private void CheckPropertyChanged(string? _v)
        {
            if ((PropertyChanged != null) && (_v != null)) { PropertyChanged(this, new PropertyChangedEventArgs(_v)); }
        }

        public string DeviceName 
        { 
            get { return _DeviceName; } 
            // The event fires on every assignment, even when the new value equals the old one.
            set { 
                _DeviceName = value;
                CheckPropertyChanged("DeviceName");
            }
        }

        public Color StatusIndicatorColor
        {
            get { return _StatusIndicatorColor; }
            set
            {
                _StatusIndicatorColor = value;
                CheckPropertyChanged("StatusIndicatorColor");
            }
        }

        public ulong DeviceAddress
        {
            get { return _DeviceAddress; }
            set
            {
                _DeviceAddress = value;
                CheckPropertyChanged("DeviceAddress");
            }
        }

        public Int16 DeviceRSSI
        {
            get { return _RSSI; }
            set
            {
                // The notified name is the property name "DeviceRSSI", not the field's name,
                // because bindings match on the property.
                _RSSI = value;
                CheckPropertyChanged("DeviceRSSI");
            }
        }

        public TexBLEDeviceInfoItem(string _name, ulong _addr, Int16 _rssi, Color _color)
        {
            // Writes the backing fields directly, so constructing an item raises no
            // PropertyChanged events.
            _DeviceName = _name;
            _DeviceAddress = _addr;
            _RSSI = _rssi;
            _StatusIndicatorColor = _color;
        }
    }
}
