/*
 * Finds BLE peripherals by listening for advertisements, connects to one and exchanges data with
 * it through GATT characteristics addressed by 16-bit short ids. The watcher handler filters
 * advertisements by local name and keeps one entry per name-and-address pair in a locked list.
 * ConnectAsync looks the requested pair up in that list, then opens the device and caches its
 * services and characteristics in a struct. The notify and send methods search those cached
 * characteristics. Connection-status events, which run under a mutex, and Disconnect release the
 * cache and restart scanning. Callers scan with OpenBLE first, then connect using a name and
 * address from GetDevices or NewDeviceEvent, then call StartNotify or SendData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Windows.Security.Cryptography;
using System.Text;


namespace LogReader.DeviceCommunication
{
    /// <summary>
    /// Wraps one advertisement watcher and at most one connected device; the events it raises come
    /// from WinRT callback threads, not the caller's thread.
    /// </summary>
    class TexBLEDevice
    {
        public delegate void NewDevice(TexBLEDeviceInfo _args);
        public delegate void RecvData(byte[] _data);
        public delegate void Disconnected();

        public event NewDevice NewDeviceEvent;
        /// <summary>
        /// Shares the NewDevice delegate, but the info it carries has RSSI 0 and empty manufacturer
        /// data.
        /// </summary>
        public event NewDevice ConnectedEvent;

        public event RecvData RecvDataEvent;
        public event Disconnected DisconnectedEvent;

        /// <summary>
        /// Set by ConnectAsync and by the Connected status event; cleared only by Disconnect.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Name filter for advertisements: null drops every advertisement, an empty string accepts
        /// every name, and any other value must equal the advertised local name exactly.
        /// </summary>
        private string TargetDeviceName = "EVRAVAN-ONE";
        private byte[] TargetManufactureData = null;
        
        private BluetoothLEAdvertisement Tex_BLEADvertisement;
        private BluetoothLEAdvertisementWatcher Tex_BLEWatcher;
        /// <summary>
        /// Read and written from watcher callbacks and from caller threads, so every access goes
        /// through _deviceListLock.
        /// </summary>
        private List<TexBLEDeviceInfo> TexBLEDeviceDataList = new List<TexBLEDeviceInfo>();
        private readonly object _deviceListLock = new object();

        private TexBluetoothLEDevice_t TexBluetoothLEDevice;

        /// <summary>
        /// Serialises OnDevice_ConnectionStatusChanged, whose events can arrive on different
        /// threads.
        /// </summary>
        private Mutex ConnectionMutex = new Mutex();
        /// <summary>
        /// Used by the 20-second rule in OnDevice_ConnectionStatusChanged; before the first
        /// connection it is DateTime's default, so any drop counts as past 20 seconds.
        /// </summary>
        private DateTime ConnectedTime;


        /// <summary>
        /// Snapshot of one advertiser; GetDevices hands out these same instances, so RSSI can still
        /// change after the caller receives them.
        /// </summary>
        public class TexBLEDeviceInfo
        {
            public string Name;

            public ulong Address { get; set; }
            public short RSSI { get; set; }
            /// <summary>
            /// First manufacturer-data section decoded as ASCII, or an empty string when the
            /// advertisement has none.
            /// </summary>
            public string ManufacturerData { get; set; }

            public TexBLEDeviceInfo(string _name, ulong _addr, short _rssi, string _mfdata)
            {
                Name = _name;
                Address = _addr;
                RSSI = _rssi;
                ManufacturerData = _mfdata;
            }
        }

        public TexBLEDevice()
        {
            BleInit();
        }

        private void BleInit()
        {
            // Active scanning sends scan requests, so scan-response data, which can carry the
            // local name the filter checks, is also received.
            Tex_BLEWatcher = new BluetoothLEAdvertisementWatcher()
            {
                ScanningMode = BluetoothLEScanningMode.Active
            };

            TexBLEDeviceDataList = new List<TexBLEDeviceInfo>();

            TexBluetoothLEDevice = new TexBluetoothLEDevice_t();
            TexBluetoothLEDevice.GATTCharacteristics = new List<GattCharacteristicsResult>();

            ConnectionMutex = new Mutex();

            BleEvent();
        }

        private void BleEvent()
        {
            if (Tex_BLEWatcher == null) return;

            Tex_BLEWatcher.Received += Tex_BLEWatcher_Received;
            Tex_BLEWatcher.Stopped += Tex_BLEWatcher_Stopped;
        }

        /// <summary>
        /// Runs on the watcher's thread for each advertisement. A device already in the list only
        /// gets its RSSI refreshed; only a new name-and-address pair is added and announced.
        /// </summary>
        private void Tex_BLEWatcher_Received(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            bool result = false;

            if (TexBLEDeviceDataList != null)
            {
                // TargetDeviceName is read without the lock, so a concurrent SetFilterName takes
                // effect from the next advertisement.
                if (TargetDeviceName == null)
                    return;
                else if(TargetDeviceName != "" && args.Advertisement.LocalName != TargetDeviceName)
                    return;

                TexBLEDeviceInfo deviceData = null;
                
                lock(_deviceListLock)
                {
                    foreach(TexBLEDeviceInfo data in TexBLEDeviceDataList)
                    {
                        // Matching needs both address and name, so one address advertising two
                        // names yields two entries.
                        if (args.BluetoothAddress == data.Address && args.Advertisement.LocalName == data.Name)
                        {
                            data.RSSI = args.RawSignalStrengthInDBm;
                            result = true;
                        }
                    }

                    if (!result)
                    {
                        string TxDataStr = "";

                        // Only section 0 is read; any further manufacturer-data sections are
                        // ignored.
                        if (args.Advertisement.ManufacturerData.Count > 0)
                        {
                            BluetoothLEManufacturerData manufacturerData = args.Advertisement.ManufacturerData[0];
                            byte[] TxData = new byte[manufacturerData.Data.Length];

                            var reader = DataReader.FromBuffer(manufacturerData.Data);
                            reader.ReadBytes(TxData);

                            if (TxData.Length > 0)
                            {
                                TxDataStr = Encoding.ASCII.GetString(TxData);
                            }
                        }

                        deviceData = new TexBLEDeviceInfo(args.Advertisement.LocalName, args.BluetoothAddress, args.RawSignalStrengthInDBm, TxDataStr);
                        TexBLEDeviceDataList.Add(deviceData);
                    }
                }

                // Raised after leaving the lock, so a slow handler does not block other
                // advertisements or callers of GetDevices.
                if(deviceData != null)
                {
                    NewDeviceEvent?.Invoke(deviceData);
                }
            }
            else
            {
                return;
            }
        }

        private void Tex_BLEWatcher_Stopped(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementWatcherStoppedEventArgs args)
        {
            
        }

        /// <summary>
        /// Does nothing while the watcher is already started. Otherwise it empties the list first,
        /// so each device in range is announced again with fresh data.
        /// </summary>
        public void OpenBLE()
        {
            if (Tex_BLEWatcher != null)
            {
                if (Tex_BLEWatcher.Status != BluetoothLEAdvertisementWatcherStatus.Started)
                {
                    lock (_deviceListLock)
                    {
                        TexBLEDeviceDataList.Clear();
                    }
                    Tex_BLEWatcher.Start();
                }
            }
        }

        /// <summary>
        /// Clears the list before stopping, so a connect attempt after this finds nothing until
        /// scanning runs again.
        /// </summary>
        public void CloseBLEScan()
        {

            if (Tex_BLEWatcher != null)
            {
                lock (_deviceListLock)
                {
                    TexBLEDeviceDataList.Clear();
                }
                Tex_BLEWatcher.Stop();
            }
        }

        public List<TexBLEDeviceInfo> GetDevices()
        {
            lock(_deviceListLock)
            {
                // A new list keeps callers' enumeration from colliding with watcher updates; the
                // entries inside are shared.
                return new List<TexBLEDeviceInfo>(TexBLEDeviceDataList);
            }
        }

        public void SetFilterName(string _name)
        {
            // Null is stored as an empty string, which accepts every name. The list is emptied so
            // entries accepted under the old filter do not linger.
            TargetDeviceName = _name ?? "";
            lock (_deviceListLock)
            {
                TexBLEDeviceDataList.Clear();
            }
        }

        public void SetFilterManufacturerID(byte[] _id)
        {
            if (_id == null || _id.Length == 0)
                return;
            else
            {
                TargetManufactureData = null;
                TargetManufactureData = new byte[_id.Length];
                _id.CopyTo(TargetManufactureData, 0);
            }
        }

        /// <summary>
        /// Blocks the calling thread on every WinRT call despite its name. It returns false on a
        /// null name, on address 0, when the pair is not in the current scan list, when the device
        /// or its services cannot be obtained, or when any step throws.
        /// </summary>
        public bool ConnectAsync(string _name, ulong _addr)
        {
            bool result = false;

            if(_name == null || _addr == 0)
                return result;

            // What a failed or partial attempt left is released here; a live connection is not, so
            // call Disconnect first when reconnecting.
            if (!IsConnected)
                Disconnect();
            TexBluetoothLEDevice.Device = null;
            IsConnected = false;

            try
            {
                // The pair must have been seen since the list was last cleared; entries from an
                // earlier scan do not count.
                TexBLEDeviceInfo dataFromScanning = null;
                bool found = false;
                lock (_deviceListLock)
                {
                    foreach (TexBLEDeviceInfo data in TexBLEDeviceDataList)
                    {
                        if (data.Name == _name && data.Address == _addr)
                        {
                            dataFromScanning = data;
                            found = true;
                            break;
                        }
                    }
                }
                if (found)
                {

                    // The status handler is attached right after this, so a Connected event during
                    // service discovery can set IsConnected and raise ConnectedEvent before this
                    // method returns.
                    TexBluetoothLEDevice.Device = BluetoothLEDevice.FromBluetoothAddressAsync(_addr).AsTask().GetAwaiter().GetResult();
                    if (TexBluetoothLEDevice.Device == null)
                        return result;

                    TexBluetoothLEDevice.Device.ConnectionStatusChanged += OnDevice_ConnectionStatusChanged;

                    // Services are fetched uncached so they reflect the device now;
                    // characteristics below come from the cache.
                    TexBluetoothLEDevice.GATTServices = TexBluetoothLEDevice.Device.GetGattServicesAsync(BluetoothCacheMode.Uncached).AsTask().GetAwaiter().GetResult();

                    if (TexBluetoothLEDevice.GATTServices.Status != GattCommunicationStatus.Success)
                        return result;

                    foreach (GattDeviceService service in TexBluetoothLEDevice.GATTServices.Services)
                    {
                        // A service whose characteristic query fails is skipped, and the
                        // connection still succeeds without it.
                        GattCharacteristicsResult characteristics = service.GetCharacteristicsAsync(BluetoothCacheMode.Cached).AsTask().GetAwaiter().GetResult();
                        if (characteristics.Status == GattCommunicationStatus.Success)
                        {
                            TexBluetoothLEDevice.GATTCharacteristics.Add(characteristics);
                        }
                    }

                    // ConnectedTime is restarted here, so the 20-second rule counts from the end
                    // of discovery.
                    IsConnected = true;
                    ConnectedTime = DateTime.Now;
                    result = true;
                }
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Releases services, characteristics and the device whenever a device object exists, even
        /// after a failed connect. The notification and list reset happen only when IsConnected is
        /// true.
        /// </summary>
        public void Disconnect()
        {
            if (TexBluetoothLEDevice.Device != null)
            {
                // If service discovery never stored a result, there are no services to dispose.
                if (TexBluetoothLEDevice.GATTServices != null)
                {
                    foreach (GattDeviceService service in TexBluetoothLEDevice.GATTServices.Services)
                    {
                        service?.Dispose();
                    }
                }
                TexBluetoothLEDevice.GATTServices = null;
                TexBluetoothLEDevice.GATTCharacteristics.Clear();
                TexBluetoothLEDevice.Device?.Dispose();
                TexBluetoothLEDevice.Device = null;
            }

            if (IsConnected)
            {
                // Handlers run while IsConnected is still true; it is cleared only after the
                // watcher restarts.
                DisconnectedEvent?.Invoke();
                lock (_deviceListLock)
                {
                    TexBLEDeviceDataList.Clear();
                }
                // Scanning restarts with an empty list, so the device must advertise again before
                // ConnectAsync can find it.
                Tex_BLEWatcher?.Start();
                IsConnected = false;
            }
        }

        /// <summary>
        /// The short id is the low 16 bits of the UUID's first field. For
        /// 0000A001-0000-1000-8000-00805F9B34FB, ToByteArray gives byte 0 = 0x01 and byte 1 = 0xA0,
        /// which combine to 0xA001. Only characteristics with the Notify property are considered.
        /// </summary>
        public async Task StartNotifyAsync(ushort _uuid)
        {
            // Iterates a copy, so Disconnect clearing the list on another thread does not break
            // the enumeration. With no connection the list is empty and nothing happens.
            List<GattCharacteristicsResult> gattCharacteristicsResultList = new List<GattCharacteristicsResult>(TexBluetoothLEDevice.GATTCharacteristics.ToList());

            foreach(GattCharacteristicsResult result in gattCharacteristicsResultList)
            {
                foreach (GattCharacteristic characteristics in result.Characteristics)
                {
                    if (characteristics.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                    {
                        if ((ushort)((characteristics.Uuid.ToByteArray()[1] << 8 & 0xFF00) |
                            (characteristics.Uuid.ToByteArray()[0] & 0xFF)) == _uuid)
                        {

                            await characteristics.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                            characteristics.ValueChanged += OnGattcharacteristic_ValueChanged;
                            // Leaves only this service's loop; a matching characteristic in a
                            // later service is enabled too.
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Blocks the caller until notifications on short id 0xA001 are enabled.
        /// </summary>
        public void StartNotify()
        {
            StartNotifyAsync(0xA001).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        public async Task StopNotifyAsync(ushort _uuid)
        {
            List<GattCharacteristicsResult> gattCharacteristicsResultList = new List<GattCharacteristicsResult>(TexBluetoothLEDevice.GATTCharacteristics.ToList());

            foreach (GattCharacteristicsResult result in gattCharacteristicsResultList)
            {
                foreach (GattCharacteristic characteristics in result.Characteristics)
                {
                    if (characteristics.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
                    {
                        if ((ushort)((characteristics.Uuid.ToByteArray()[1] << 8 & 0xFF00) | 
                            (characteristics.Uuid.ToByteArray()[0] & 0xFF)) == _uuid)
                        {
                            await characteristics.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None);
                            characteristics.ValueChanged -= OnGattcharacteristic_ValueChanged;
                            // Unlike the start path, this stops after the first match in any
                            // service.
                            return;
                        }
                    }
                }
            }
        }

        public void StopNotify()
        {
            StopNotifyAsync(0xA001).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Compares short ids the same way as StartNotifyAsync but ignores the Notify property. It
        /// returns the bytes read back after a successful write, or null. With several matches, the
        /// last readable one wins.
        /// </summary>
        public async Task<byte[]> SendDataAsync(ushort _uuid, byte[] _data)
        {
            byte[] rxData = null;

            List<GattCharacteristicsResult> gattCharacteristicsResultList = new List<GattCharacteristicsResult>(TexBluetoothLEDevice.GATTCharacteristics.ToList());

            foreach (GattCharacteristicsResult result in gattCharacteristicsResultList)
            {
                foreach (GattCharacteristic characteristics in result.Characteristics)
                {
                    if ((ushort)((characteristics.Uuid.ToByteArray()[1] << 8 & 0xFF00) 
                        | (characteristics.Uuid.ToByteArray()[0] & 0xFF)) == _uuid)
                    {
                        try
                        {
                            GattCommunicationStatus gattCommunicationStatus = GattCommunicationStatus.Unreachable;

                            // Write with response is preferred. A characteristic with neither
                            // write property keeps Unreachable, so no read follows.
                            if (characteristics.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Write))
                            {
                                gattCommunicationStatus = await characteristics.WriteValueAsync(Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(_data), GattWriteOption.WriteWithResponse);
                            }
                            else if (characteristics.CharacteristicProperties.HasFlag(GattCharacteristicProperties.WriteWithoutResponse))
                            {
                                gattCommunicationStatus = await characteristics.WriteValueAsync(Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(_data), GattWriteOption.WriteWithoutResponse);
                            }

                            // The read is uncached, so it returns the device's current value after
                            // the write.
                            if ((characteristics.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read)) 
                                && (gattCommunicationStatus == GattCommunicationStatus.Success))
                            {
                                GattReadResult readResult = await characteristics.ReadValueAsync(BluetoothCacheMode.Uncached);
                                var reader = DataReader.FromBuffer(readResult.Value);
                                rxData = new byte[readResult.Value.Length];

                                reader.ReadBytes(rxData);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // Exceptions are swallowed per characteristic, so a failed write or read also ends as
            // null.
            return rxData;
        }

        /// <summary>
        /// Sends to short id 0xA002, blocks until done and discards any bytes read back.
        /// </summary>
        public void SendData(byte[] _data)
        {
            SendDataAsync(0xA002, _data).ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Exceptions are swallowed, and the finally block always releases the mutex.
        /// </summary>
        private void OnDevice_ConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            // Disconnect does not take this mutex, so a caller's Disconnect can still overlap with
            // this handler.
            ConnectionMutex.WaitOne();
            try
            {
                switch(sender.ConnectionStatus)
                {
                    case BluetoothConnectionStatus.Disconnected:
                    {
                        // Past 20 seconds since connecting, a drop is cleaned up even when
                        // IsConnected is already false.
                        if (IsConnected || (DateTime.Now.Subtract(ConnectedTime).TotalSeconds > 20))
                        {
                            Disconnect();
                        }
                        break;
                    }
                    // Also fires on reconnection, when the link comes back without ConnectAsync
                    // running again.
                    case BluetoothConnectionStatus.Connected:
                    {
                        IsConnected = true;
                        ConnectedTime = DateTime.Now;
                        // Only name and address are known here, so RSSI is 0 and manufacturer data
                        // is empty.
                        TexBLEDeviceInfo info = new TexBLEDeviceInfo(sender.Name, sender.BluetoothAddress, 0, "");
                        ConnectedEvent?.Invoke(info);
                        break;
                    }
                    default:
                        break;
                }
            }
            catch(Exception)
            {
                return;
            }
            finally
            {
                ConnectionMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Runs on the notification thread. The value is copied into a new array for each
        /// notification, and exceptions from reading or from handlers are swallowed.
        /// </summary>
        private void OnGattcharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            try
            {
                var reader = DataReader.FromBuffer(args.CharacteristicValue);
                byte[] data = new byte[args.CharacteristicValue.Length];

                reader.ReadBytes(data);
                RecvDataEvent?.Invoke(data);
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// A mutable struct held in a field, so statements such as TexBluetoothLEDevice.Device = x
        /// change the stored copy in place; read through a property or a local copy, those
        /// assignments would not reach the field.
        /// </summary>
        private struct TexBluetoothLEDevice_t
        {
            public BluetoothLEDevice Device;
            public GattDeviceServicesResult GATTServices;
            public List<GattCharacteristicsResult> GATTCharacteristics;
        }
    }
}
