/*
 * Finds devices that appear as removable drives holding a JSON file named by the constructor
 * argument, keeps one entry per address, and reports them through UpdateDeviceeEvent. Connect
 * selects an entry by name and address and copies its data into GlobalSettingDataModel.
 * UpdateDeviceInfo writes GlobalSettingDataModel.DeviceInfo back to that drive. In USB mode
 * WndProc rescans on device changes and drops the connection when the device is gone, and Open,
 * Connect and the WndProc task lock TexUSBDeviceDataList.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace LogReader.Models {
  internal class TexUSBDevice {
    public delegate void UpdateDevice(DevAbstract[] _devabs);
    public event UpdateDevice UpdateDeviceeEvent;

    public delegate void Disconnected();
    public event Disconnected DisconnectedEvent;

    private readonly List<TexUSBDeviceInfo> TexUSBDeviceDataList = new List<TexUSBDeviceInfo>();

    /// <summary>
    /// Null until Connect finds a match; cleared by Disconnect, and by WndProc when the device
    /// disappears.
    /// </summary>
    private TexUSBDeviceInfo CurrenceUSBDevice = null;

    private readonly string DeviceFileName;


    public TexUSBDevice(string _name) {
      DeviceFileName = _name;
    }

    /// <summary>
    /// Rebuilds the list on each call and raises the event even after an error. A file that cannot
    /// be read or parsed sets false and stops the drive scan. With a good E: followed by a bad F:,
    /// the event lists E: but the result is false. For duplicate addresses the first drive wins.
    /// Callers lock the list; this method does not.
    /// </summary>
    public bool FindUSBDevice() {
      bool ret = false;

      // デバイスリスト請求時は情報を最新のものに必ず更新する
      TexUSBDeviceDataList.Clear();

      foreach (DriveInfo d in DriveInfo.GetDrives()) {
        if (d.DriveType == DriveType.Removable) {
          // DriveInfo.Name is the drive root, such as E:\, so the file is looked up at the root.
          string path = d.Name + DeviceFileName;
          var file = new System.IO.FileInfo(path);

          if (file.Exists) {
            StreamReader? sr = null;
            try {
              sr = new StreamReader(path);
              string jsonStr = sr.ReadToEnd();
              if (jsonStr != "") {
                var devInfo = JsonConvert.DeserializeObject<DevInfoModel>(jsonStr);
                if (devInfo != null) {
                  bool SameDeviceFlag = false;
                  var tmpinst = new TexUSBDeviceInfo(devInfo.Name, devInfo.Addr, d.Name, devInfo);

                  foreach (var devData in TexUSBDeviceDataList) {
                    if (devData.Address == devInfo.Addr) { 
                      SameDeviceFlag = true; 
                      break; 
                    }
                  }
                  if (SameDeviceFlag == false) {
                    TexUSBDeviceDataList.Add(tmpinst);
                  }
                }
                ret = true;
              }

            }
            catch (Exception) {
              ret = false;
              break;
            }
            finally {
              if (sr != null) {
                sr.Dispose();
              }
            }
          }
        }
      }

      // DevAbstract is a struct, so the array elements are set in place, in list order.
      var devAbs = new DevAbstract[TexUSBDeviceDataList.Count];
      int i = 0;
      foreach (var data in TexUSBDeviceDataList) {
        devAbs[i].Name = data.Name;
        devAbs[i].Addr = data.Address;
        i++;
      }

      UpdateDeviceeEvent?.Invoke(devAbs);

      return ret;
    }

    public class TexUSBDeviceInfo {
      public ulong Address { get; set; }
      public string Name;
      public string DevPath;
      public DevInfoModel DevInfo;
      public TexUSBDeviceInfo(string _name, ulong _addr, string _path, DevInfoModel _di) {
        Name = _name; Address = _addr; DevPath = _path; DevInfo = _di;
      }
    }
    public struct DevAbstract {
      public string Name;
      public ulong Addr;
    }

    /// <summary>
    /// Does nothing unless the connect mode is USB_Model. Any WM_DEVICECHANGE, whatever its wParam,
    /// triggers a rescan off the message thread. Always returns zero.
    /// </summary>
    public nint WndProc(nint _hwnd,
                                int _msg,
                                nint _wparam,
                                nint _lparam,
                                ref bool _handled) {
      if (GlobalSettingDataModel.ConnectModel != GlobalSettingDataModel.ConnectModelType.USB_Model) {
        return IntPtr.Zero;
      }

      if (_msg == 0x0219) {     // WM_DEVICECHANGE

        // Rescans on any device change. If the connected device's name and address are gone it
        // clears the connection, shows the message and raises DisconnectedEvent from a worker
        // thread. The list is locked, so rescans and Connect take turns.
        Task.Run(() => {
          try {
            lock (TexUSBDeviceDataList) {
              FindUSBDevice();
              if (CurrenceUSBDevice != null) {
                bool found = false;
                foreach (var inst in TexUSBDeviceDataList) {
                  if (inst.Name == CurrenceUSBDevice.Name &&
                      inst.Address == CurrenceUSBDevice.Address) {
                    found = true;
                    break;
                  }
                }
                if (found == false) {
                  CurrenceUSBDevice = null;
                  if (GlobalSettingDataModel.DeviceInfo != null) {
                    GlobalSettingDataModel.DeviceInfo.Name = "-";
                  }
                  MessageBox.Show("TEXY-ONEとの通信が切断されました。", "TEXY-ONE LogReader");
                  DisconnectedEvent?.Invoke();
                }
              }
            }
          }
          catch (Exception ex) {
            Debug.WriteLine($"{nameof(WndProc)}: {ex}");
          }
        });
      }
      return IntPtr.Zero;
    }

    /// <summary>
    /// Writes whatever GlobalSettingDataModel.DeviceInfo holds now as JSON, replacing the file on
    /// the connected drive. Returns false with no connected device or a failed write.
    /// </summary>
    public bool UpdateDeviceInfo() {
      bool ret = false;
      if (CurrenceUSBDevice != null) {
        StreamWriter? sw = null;
        string path = CurrenceUSBDevice.DevPath + DeviceFileName;
        string jsonStr = JsonConvert.SerializeObject(GlobalSettingDataModel.DeviceInfo);

        try {
          sw = new StreamWriter(path);
          sw.Write(jsonStr);
          ret = true;
        }
        catch (Exception) {
        }
        finally {
          sw?.Dispose();
        }
      }
      return ret;
    }

    /// <summary>
    /// Clears the current device first, so a failed lookup leaves none connected. Matches against
    /// the list from the last scan.
    /// </summary>
    public bool Connect(string _devname, ulong _addr) {
      bool ret = false;
      CurrenceUSBDevice = null;
      lock (TexUSBDeviceDataList) {
        foreach (var data in TexUSBDeviceDataList) {
          if (data.Name == _devname && data.Address == _addr) {
            CurrenceUSBDevice = data;
            GlobalSettingDataModel.DevName = data.Name;
            GlobalSettingDataModel.DeviceInfo = data.DevInfo;

            ret = true;
            break;
          }
        }
      }
      return ret;
    }

    /// <summary>
    /// Only drops the reference; no event is raised and the global settings stay as they are.
    /// </summary>
    public void Disconnect() {
      CurrenceUSBDevice = null;
    }

    public bool Open() {
      lock (TexUSBDeviceDataList) {
        return FindUSBDevice();
      }
    }

    /// <summary>
    /// Returns the connected drive root, or an empty string when none is connected.
    /// </summary>
    public string GetDevPath() {
      string devPath = "";
      if (CurrenceUSBDevice != null) {
        devPath = CurrenceUSBDevice.DevPath;
      }
      return devPath;
    }
  }
}
