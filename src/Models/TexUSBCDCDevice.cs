/*
 * Finds the serial ports of USB devices with a fixed VID and PID through WMI, opens one, and turns
 * incoming bytes into frames through a shared DataPack. The frames are queued for polling through
 * ReadData. Open lists the ports and raises NewDeviceEvent, while UsbDeviceEvent, fed window
 * messages, keeps DevPorts in step on arrival and removal. Connect must come before SendData. The
 * serial receive handler runs on another thread and shares the queue and the packer with ReadData
 * and ResetReceiveState under RecvMutex.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace LogReader.Models {
  internal class TexUSBCDCDevice {
    public delegate void DeviceChange(string[] _names, string[] _addr);

    public event DeviceChange NewDeviceEvent;

    public event DeviceChange RemoveDeviceEvent;

    public delegate void RecvData(List<byte[]> _data);

    public event RecvData RecvDataEvent;

    public delegate void Disconnected(int _flag);

    public event Disconnected DisconnectedEvent;

    private SerialPort USBSerialPort;
    /// <summary>
    /// One packer serves both SendData and the receive path; Connect and ResetReceiveState reset
    /// it.
    /// </summary>
    private DataPack DataPackInside = new DataPack(new byte[2]{ 0xEE, 0x5A }, true);
    private byte[] RxData;
    private FrameDataMode FrameData;
    private Mutex RecvMutex = new Mutex();

    /// <summary>
    /// Capped at RecvDataQueueMaxSize frames. When full, new frames are dropped and the queued ones
    /// kept.
    /// </summary>
    private Queue<byte[]> RecvDataList = new Queue<byte[]>();
    /// <summary>
    /// Ports already reported as found. The device-change handler reads and changes this list, so
    /// access is locked.
    /// </summary>
    private List<string> DevPorts;

    private readonly string VIDNumber = "0483";
    private readonly string PIDNumber = "55AA";

    System.Windows.Threading.DispatcherTimer ScanDevTimer;

    Boolean IsRun;

    const int RecvDataQueueMaxSize = 4000;

    public TexUSBCDCDevice() {
      FrameData = new FrameDataMode();
      DevPorts = new List<string>();
    }

    /// <summary>
    /// Sets IsRun so UsbDeviceEvent starts reacting, replaces DevPorts with a fresh scan, and
    /// reports every port under one fixed name. Returns true even when no port is found, and then
    /// the event gets empty arrays.
    /// </summary>
    public bool Open() {
      IsRun = true;

      List<string> addrs = FindUSBDevice().Distinct(StringComparer.OrdinalIgnoreCase).ToList();

      string[] names = new string[addrs.Count];
      for (int i = 0; i < names.Length; i++) {
        names[i] = "TEXY-ONE";
      }

      lock (DevPorts) {
        DevPorts.Clear();
        DevPorts.AddRange(addrs);
      }

      NewDeviceEvent?.Invoke(names, [.. addrs]);

      return true;
    }

    /// <summary>
    /// Clearing IsRun after Disconnect makes later device-change messages be ignored.
    /// </summary>
    public bool Close() {
      Disconnect();

      IsRun = false;

      return true;
    }

    /// <summary>
    /// Reuses the port object but closes it first, because SerialPort refuses a new PortName while
    /// open. The port runs at 256000 baud, 8N1, with 1 s timeouts and a 64 KiB buffer, and raises
    /// an event per received byte. The handler is removed before it is added, so repeated calls
    /// attach it once. Any exception, such as a busy port, gives false.
    /// </summary>
    public bool Connect(string _name) {
      bool ret = false;
      try {

        if (USBSerialPort == null) {
          USBSerialPort = new SerialPort();
        }

        DataPackInside.Reset();

        USBSerialPort.Close();
        USBSerialPort.PortName = _name;
        USBSerialPort.BaudRate = 256000;
        USBSerialPort.Parity = Parity.None;
        USBSerialPort.DataBits = 8;
        USBSerialPort.StopBits = StopBits.One;
        USBSerialPort.ReadTimeout = 1000;
        USBSerialPort.WriteTimeout = 1000;
        USBSerialPort.ReadBufferSize = 1024 * 64;
        USBSerialPort.ReceivedBytesThreshold = 1;

        USBSerialPort.DataReceived -= USBSerialPort_DataReceived;
        USBSerialPort.DataReceived += USBSerialPort_DataReceived;

        USBSerialPort.Open();

        ret = true;

      }
      catch (Exception) {

      }
      return ret;
    }

    /// <summary>
    /// Grows to twice the pending count when more is waiting than fits; for example, 5000 pending
    /// bytes give 10000. It never shrinks.
    /// </summary>
    private byte[] _rxBuf = new byte[4096];

    /// <summary>
    /// Reads until BytesToRead is 0. Each chunk goes to Unpack once; later calls in the inner loop
    /// pass null and 0, and the loop ends when Unpack returns null.
    /// </summary>
    private void DataReceivedV2(object? sender) {
      if (sender == null) { return; }
      var sp = sender as SerialPort;
      if(sp == null) { return; }
      int bytesToRead = 0;
      int len = 0;
      byte[]? dataBuf = null;

      while((bytesToRead = sp.BytesToRead) != 0) {
        if (bytesToRead > _rxBuf.Length) {
          _rxBuf = new byte[bytesToRead * 2];
        }
        len = sp.Read(_rxBuf, 0, bytesToRead);

        if(len > 0 && DataPackInside != null) {
          var recvData = _rxBuf;
          var recvLen = len;
          while ((dataBuf = DataPackInside.Unpack(recvData, recvLen)) != null) {
            recvData = null;
            recvLen = 0;
            if (RecvDataList.Count < RecvDataQueueMaxSize) {
              RecvDataList.Enqueue(dataBuf);
            }
          }
        }
      }
    }

    /// <summary>
    /// Runs on the serial port's event thread. Exceptions are swallowed, and the mutex is released
    /// in finally even when parsing throws.
    /// </summary>
    private void USBSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e) {
      RecvMutex.WaitOne();
      try {
        DataReceivedV2(sender);
      }
      catch (Exception) {

      }
      finally {
        RecvMutex.ReleaseMutex();
      }
    }

    /// <summary>
    /// Acts only on an open port. DisconnectedEvent with flag 0 is raised and true returned even if
    /// closing throws. With no open port it returns false and raises nothing.
    /// </summary>
    public bool Disconnect() {
      bool ret = false;
      if (USBSerialPort != null && USBSerialPort.IsOpen) {
        try {
          USBSerialPort.Close();
          USBSerialPort.PortName = " ";
          USBSerialPort.Dispose();
          USBSerialPort = null;

          ret = true;
        }
        catch (Exception) {
          ret = true;
        }
        DisconnectedEvent?.Invoke(0);
      }
      return ret;
    }

    /// <summary>
    /// Frames the payload with Pack before writing. Returns false for null or empty data, no port
    /// object, a null frame, or a failed write such as the 1 s timeout.
    /// </summary>
    public bool SendData(byte[] _data) {
      bool ret = false;
      if (_data == null || _data.Length == 0 || USBSerialPort == null) { return ret; }
      try {
        byte[]? buf= DataPackInside.Pack(_data);
        if (buf == null) { return false; }
        USBSerialPort.Write(buf, 0, buf.Length);
        ret = true;
      }
      catch (Exception) {
        ret = false;
      }
      return ret;
    }

    /// <summary>
    /// Non-blocking: returns the oldest queued frame, or null when none is waiting.
    /// </summary>
    public byte[]? ReadData() {
      byte[]? buf = null;

      RecvMutex.WaitOne();
      try {
        if (RecvDataList.Count > 0) {
          buf = RecvDataList.Dequeue();
        }
      }
      finally {
        RecvMutex.ReleaseMutex();
      }


      return buf;
    }

    /// <summary>
    /// Clears queued frames, the packer state and the driver's input buffer under the mutex, so the
    /// receive handler cannot add a frame midway.
    /// </summary>
    public void ResetReceiveState() {
      RecvMutex.WaitOne();
      try {
        RecvDataList.Clear();
        DataPackInside?.Reset();

        if ((USBSerialPort != null) && USBSerialPort.IsOpen) {
          USBSerialPort.DiscardInBuffer();
        }
      }
      catch (Exception) {
      }
      finally {
        RecvMutex.ReleaseMutex();
      }
    }

    /// <summary>
    /// Matches the text of each Win32_PnPEntity against the VID and PID pattern, then takes the
    /// first COMn in its Name; a Name ending in (COM7) gives COM7. The list is deduplicated and
    /// sorted by ordinal text, so COM10 comes before COM7.
    /// </summary>
    private List<string> FindUSBDevice() {
      var ret = new List<string>();

      try {
        using (ManagementObjectCollection moc = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity").Get()) {
          if (moc != null) {
            foreach (ManagementObject Mo in moc) {
              string PnpDevID = Mo.ToString();
              string comId = "VID_" + VIDNumber + "&PID_" + PIDNumber;
              Match m = Regex.Match(PnpDevID, comId);
              if (m.Success) {
                string? com = Mo["Name"] as string;
                if (com != null) {
                  m = Regex.Match(com, "COM[0-9]+");
                  if (m.Success) {
                    ret.Add(m.Value);
                  }
                }
              }
            }
          }
        }
      }
      catch (Exception) {
        // デバイス取得に失敗した場合も何もしない→次回のときに再挑戦
      }
      return ret.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(port => port, StringComparer.OrdinalIgnoreCase).ToList();
    }


    /// <summary>
    /// Acts as a window message hook that handles only WM_DEVICECHANGE (0x0219), and none until
    /// Open has set IsRun. It always returns zero and never sets _handled.
    /// </summary>
    public nint UsbDeviceEvent(nint _hwnd
              , int _msg
              , nint _wparam
              , nint _lparam
              , ref bool _handled) {

      if (IsRun == false) {
        return IntPtr.Zero;
      }

      if (_msg == 0x0219) {
        List<string> addrs = new List<string>();
        string[]? names = null;
        int eventType = _wparam.ToInt32();

        switch (eventType) {
          case 0x8000:       // DBT_DEVICEARRIVAL 0x8000　新しいデバイスが追加接続
            // The WMI query runs off the message thread. Ports already in DevPorts are removed, so
            // only new ones are reported. DevPorts is locked, as arrivals and removals overlap.
            Task.Run(() => {
              try {

                addrs = FindUSBDevice().Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                lock (DevPorts) {
                  for (int i = 0; i < addrs.Count; i++) {
                    if (DevPorts.Contains(addrs[i])) {
                      addrs.RemoveAt(i);
                      i--;
                    }
                    else {
                      DevPorts.Add(addrs[i]);
                    }
                  }
                }

                // Names are built only for ports not reported before, and the event fires even
                // when that list is empty.
                names = new string[addrs.Count];
                for (int i = 0; i < names.Length; i++) {
                  names[i] = "TEXY-ONE";
                }
                NewDeviceEvent?.Invoke(names, addrs.ToArray());

              }
              catch (Exception) {

              }
            });

            break;

          case 0x8004:       // DBT_DEVICEREMOVECOMPLETE  0x8004 デバイスが切断された
            // Snapshot of the system's port names, taken before the lock and used only by the else
            // branch.
            string[] _addr = SerialPort.GetPortNames();
            // This path runs only when a port object exists but is closed. It then drops all known
            // ports, reports a disconnect with flag 1 and reports every port found as new, which
            // become the known ports.
            lock (DevPorts) {
              if (USBSerialPort != null && !USBSerialPort.IsOpen) {
                DevPorts.Clear();
                USBSerialPort.Close();
                USBSerialPort.PortName = " ";
                USBSerialPort.Dispose();
                USBSerialPort = null;

                DisconnectedEvent?.Invoke(1);
                addrs = FindUSBDevice();
                DevPorts.AddRange(addrs);
                names = new string[addrs.Count];
                for (int i = 0; i < names.Length; i++) {
                  names[i] = "TEXY-ONE";
                }
                NewDeviceEvent?.Invoke(names, addrs.ToArray());

              }
              else {
                // Ports in DevPorts that GetPortNames no longer lists are moved out and reported.
                // With DevPorts COM3 and COM5 and only COM3 present, RemoveDeviceEvent gets COM5.
                // An open connection is not closed here.
                for (int i = 0; i < DevPorts.Count(); i++) {
                  if (_addr.Contains(DevPorts[i]) == false) {
                    addrs.Add(DevPorts[i]);
                    DevPorts.RemoveAt(i);
                    i--;
                  }
                };

                if (addrs.Count != 0) {
                  names = new string[addrs.Count];
                  for (int i = 0; i < names.Length; i++) {
                    names[i] = "TEXY-ONE";
                  }
                  RemoveDeviceEvent?.Invoke(names, addrs.ToArray());

                }
              }
            }
            break;
        }
      }
      return IntPtr.Zero;
    }
  }


}
