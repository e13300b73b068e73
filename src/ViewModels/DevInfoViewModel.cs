/*
 * Keeps track of a removable drive whose root holds a named device file, and reads and writes that
 * file's JSON as the shared device info. WndProc handles window messages and, only in USB connect
 * mode, reacts to device-change messages by rescanning the drives with FindUSBDevice on a pool
 * thread, then raises UpdateEvent with the current info. FindUSBDevice records the drive root in
 * DevicePathInside and loads the file into GlobalSettingDataModel.DeviceInfo. UpdateDeviceInfo
 * writes that same global object back to the recorded path, so it only writes after FindUSBDevice
 * has found a drive.
 */
using LogReader.Models;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using Microsoft.Win32;
using System.IO;

namespace LogReader.ViewModels
{
    public class DevInfoViewModel
    {
        /// <summary>
        /// Windows message number for device-change notifications, matched against _msg in WndProc.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        /// <summary>
        /// With an empty file name, UpdateDeviceInfo skips its write.
        /// </summary>
        public DevInfoViewModel() 
        { 
            DeviceFileName = string.Empty;
        }
        /// <summary>
        /// _name is joined to each removable drive's root, so "info.json" on drive "E:\" is looked
        /// for at "E:\info.json".
        /// </summary>
        public DevInfoViewModel(string _name) 
        { 
            DeviceFileName= _name;
        }
        public delegate void DeviceInfoUpdate(DevInfoModel _devinfo);
        /// <summary>
        /// Raised only from the scan started in WndProc, after each device-change message, and
        /// never by FindUSBDevice itself.
        /// </summary>
        public event DeviceInfoUpdate UpdateEvent;
        //デバイスのパス取得
        public string DevicePath 
        {
            get { return DevicePathInside;  }
            set { DevicePathInside = value; }
        }
        private string DevicePathInside = string.Empty;
        private string DeviceFileName;
        /// <summary>
        /// Reads and writes the static GlobalSettingDataModel.DeviceInfo, so a change made through
        /// one instance is seen by every other instance.
        /// </summary>
        public DevInfoModel Info
        {
            get { return GlobalSettingDataModel.DeviceInfo; }
            set { GlobalSettingDataModel.DeviceInfo = value; }
        }
        /// <summary>
        /// Result of the last scan, set by both FindUSBDevice and WndProc.
        /// </summary>
        private bool IsFindDevice;
        private readonly object ScanLock = new object();
        /// <summary>
        /// Has the shape of a WPF HwndSourceHook; it always returns 0 and never sets _handled, so
        /// later handlers still receive every message.
        /// </summary>
        public nint WndProc(nint _hwnd, int _msg, nint _wparam, nint _lparam, ref bool _handled)
        {
            // Outside USB mode, device changes are ignored and no scan is started.
            if(GlobalSettingDataModel.ConnectModel != GlobalSettingDataModel.ConnectModelType.USB_Model) { return (nint)0; }
            //メッセージ受け取り
            switch (_msg)
            {
                //デバイスの接続状態が変化した
                case WM_DEVICECHANGE:
                    // The drive scan runs off the UI thread on every device change, so UpdateEvent
                    // is raised on a pool thread. IsFindDevice remembers the last result, so the
                    // disconnect message appears once per loss rather than on every unrelated
                    // device change. Scans run one at a time, so the several messages of one
                    // unplug show it once too.
                    Task.Run(() => {
                        lock (ScanLock)
                        {
                            try
                            {
                                if (FindUSBDevice())
                                {
                                    IsFindDevice = true;
                                }
                                else
                                {
                                    if (IsFindDevice)
                                    {
                                        IsFindDevice = false;
                                        // "-" marks the device as gone for whatever displays the
                                        // name.
                                        if(GlobalSettingDataModel.DeviceInfo != null)GlobalSettingDataModel.DeviceInfo.Name = "-";
                                        MessageBox.Show("EVRAVAN-ONEとの通信が切断されました。", "EVRAVAN-ONE LogReader");
                                    }
                                }
                                // When no info has been loaded yet, handlers get a placeholder
                                // named "-", so they never receive null.
                                UpdateEvent?.Invoke(GlobalSettingDataModel.DeviceInfo ?? new DevInfoModel("-"));
                            }
                            catch (Exception e) { }
                        }
                    });
                    break;
            }
            return (nint)0;
        }


        /// <summary>
        /// Stops at the first removable drive whose root holds the file, whether or not reading it
        /// succeeds. It returns true only for a non-empty file. An empty file keeps the drive path
        /// but returns false, and a read error returns false. JSON that deserializes to null still
        /// returns true but leaves the previous info in place.
        /// </summary>
        public bool FindUSBDevice()
        {
            bool _res = false;
            // Only a drive that holds the file is kept, so UpdateDeviceInfo writes nowhere else.
            DevicePathInside = string.Empty;

            foreach (DriveInfo driveInfo in DriveInfo.GetDrives())
            {
                if (driveInfo.DriveType == DriveType.Removable)
                {
                    //リムーバブル記憶装置検出時

                    //ファイル存在判定
                    string _path = driveInfo.Name + DeviceFileName;
                    FileInfo _fileinfo = new FileInfo(_path);

                    if (_fileinfo.Exists)
                    {
                        // Set before reading, so the drive path stays recorded even if the read
                        // then fails.
                        DevicePathInside = driveInfo.Name;
                        StreamReader _reader = null;
                        try
                        {
                            _reader = new StreamReader(_path);
                            string _str = _reader.ReadToEnd();

                            if (_str != "")
                            {
                                //デバイス情報格納
                                var _jsonres = Newtonsoft.Json.JsonConvert.DeserializeObject<DevInfoModel>(_str);
                                if (_jsonres != null)
                                {
                                    GlobalSettingDataModel.DeviceInfo = _jsonres;
                                }

                                _res = true;
                                IsFindDevice = true;
                            }
                            // Later drives are not checked once one holds the file.
                            break;
                        }
                        catch (Exception ex)
                        {
                            _res = false;
                            IsFindDevice = false;
                            break;
                        }
                        finally { _reader?.Dispose(); }
                    }
                }
            }
            return _res;
        }
        /// <summary>
        /// Overwrites the file at DevicePathInside + DeviceFileName with the serialized global
        /// info. It returns false when no drive is recorded, when the file name is empty, or when
        /// the write throws.
        /// </summary>
        public bool UpdateDeviceInfo()
        {
            bool _res = false;
            if (DevicePathInside != "" && DeviceFileName != "")
            {
                string _path = DevicePathInside + DeviceFileName;
                string str = Newtonsoft.Json.JsonConvert.SerializeObject(GlobalSettingDataModel.DeviceInfo);

                StreamWriter _swriter = null;
                try
                {
                    _swriter = new StreamWriter(_path);
                    _swriter.Write(str);
                    _res = true;
                }
                catch (Exception ex) { }
                finally 
                {
                    _swriter?.Dispose();
                }
            }
            return _res;
        }
    }
}
