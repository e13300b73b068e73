/*
 * Lets the user choose USB or BLE, lists the devices that the shared GlobalSettingDataModel device
 * objects report, connects to the selected one and then hands control to the main page. Device
 * events arrive on other threads and reach the list and labels through SafeDispatch, which
 * marshals onto the page's dispatcher and logs exceptions instead of throwing. Slow work runs on
 * the thread pool through RunGuardedAsync. Two flags coordinate the flow: ExecuteConnection marks
 * a connect in progress, and Reconnection marks a BLE link that was dropped on purpose so it can
 * be reopened when the device is advertised again. DeviceDisconnect is the shared teardown that
 * the disconnect events call.
 */
using LogReader.DeviceCommunication;
using LogReader.Models;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace LogReader.Views
{
    /// <summary>
    /// ConnectModePage.xaml の相互作用ロジック
    /// </summary>
    public partial class ConnectModePage : Page
    {
        /// <summary>
        /// Serializes the USB and BLE disconnect handlers. A Mutex is owned by the thread that
        /// acquired it, so each handler releases it in its own finally on the same thread that
        /// called WaitOne.
        /// </summary>
        private Mutex ConnectionMutex;
        /// <summary>
        /// Set by ConnectButton_Click and cleared when the attempt finishes: synchronously for USB,
        /// and in the BLE Complete dispatch for BLE. While it is set, BaseBLEDevice_ConnectedEvent
        /// is ignored and DeviceDisconnect leaves the controls frozen.
        /// </summary>
        private bool ExecuteConnection;
        /// <summary>
        /// Set when BaseBLEDevice_ConnectedEvent drops a link so it can be reopened; it suppresses
        /// the disconnect message box. It is cleared once the reconnect is queued or when a connect
        /// is started by hand.
        /// </summary>
        private bool Reconnection;
        /// <summary>
        /// Name and address of the BLE device to reconnect to. Its Info is empty because only Name
        /// and Address are compared.
        /// </summary>
        private DevInfo? ReconnDevInfo;
        /// <summary>
        /// True when UpdateDevList found a device already connected. ConfirmButton_Click passes its
        /// negation as reloadDeviceInfo, so a session carried over from before this visit does not
        /// request a reload. Any disconnect event or new connect clears it.
        /// </summary>
        private bool HasActiveSessionOnPageEntry;
        public delegate void gotoPage(PageSwitchModel.PageType _pageindex);
        public event gotoPage GotoPageEvent;
        public delegate void connectOk();

        /// <summary>
        /// Raised on the UI thread after a USB connect succeeds.
        /// </summary>
        public event connectOk? ConnectUSBOkEvent;

        /// <summary>
        /// Raised from the BLE Complete dispatch, and only after notifications have started.
        /// </summary>
        public event connectOk? ConnectBLEOkEvent;

        public delegate void ConfirmDelegate(bool reloadDeviceInfo);
        public event ConfirmDelegate ConfirmButtonEvent;
        public ConnectModePage()
        {
            InitializeComponent();
            ConnectionMutex = new Mutex();


            ConfirmButton.Click += ConfirmButton_Click;
            USBModelRadioButton.Click += USBModelRadioButton_Click;
            BLEModelRadioButton.Click += BLEModelRadioButton_Click;
            ConnectButton.Click += ConnectButton_Click;
            DisconnectButton.Click += DisconnectButton_Click;
            DisconnectButton.IsEnabled = false;
            ConnectButton.IsEnabled = true;
            GlobalSettingDataModel.BaseBLEDevice.NewDeviceEvent += BaseBLEDevice_NewDeviceEvent;
            GlobalSettingDataModel.BaseBLEDevice.DisconnectedEvent += BaseBLEDevice_DisconnectedEvent;
            GlobalSettingDataModel.BaseBLEDevice.ConnectedEvent += BaseBLEDevice_ConnectedEvent;
            GlobalSettingDataModel.BaseUSBCDCDevice.NewDeviceEvent += BaseUSBCDCDevice_NewDeviceEvent;
            GlobalSettingDataModel.BaseUSBCDCDevice.RemoveDeviceEvent += BaseUSBCDCDevice_RemoveDeviceEvent;
            GlobalSettingDataModel.BaseUSBCDCDevice.DisconnectedEvent += BaseUSBCDCDevice_DisconnectedEvent;
            // Opening USB here starts device reporting at construction.
            // BaseUSBCDCDevice_NewDeviceEvent still drops the reports unless ConnectModel is
            // USB_Model.
            GlobalSettingDataModel.BaseUSBCDCDevice.Open();
            if (USBModelRadioButton.IsEnabled)
            {
                StateLabel.Content = "Select USB Model";
            }
            else if (BLEModelRadioButton.IsEnabled)
            {
                StateLabel.Content = "Select BLE Model";
            }
            else
            {
                StateLabel.Content = "";
            }
        }
        /// <summary>
        /// With async false, Dispatcher.Invoke blocks the caller until the action has run on the UI
        /// thread; with async true the work is queued and the call returns at once. An exception
        /// from action goes to debug output and is swallowed, and finallyAction then runs on the
        /// dispatcher thread either way. If Dispatcher is null, nothing runs, finallyAction
        /// included.
        /// </summary>
        private void SafeDispatch(string operationName, Action action, bool async = false, Action? finallyAction = null)
        {
            void wrapper()
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"{operationName}: {ex}");
                }
                finally
                {
                    finallyAction?.Invoke();
                }
            }
            if (async)
            {
                Dispatcher?.BeginInvoke((Action)wrapper);
            }
            else
            {
                Dispatcher?.Invoke(wrapper);
            }
        }
        /// <summary>
        /// Runs action on the thread pool, logging and swallowing any exception, so the returned
        /// Task does not fault from it. Callers in this page discard the Task, and anything
        /// touching controls inside it must go through SafeDispatch.
        /// </summary>
        private Task RunGuardedAsync(string operationName, Action action, Action? finallyAction = null)
        {
            return Task.Run(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Debug.WriteLine($"{operationName}: {ex}");
                }
                finally
                {
                    finallyAction?.Invoke();
                }
            });
        }
        /// <summary>
        /// USB entries are keyed by Info, compared case-insensitively, so two reports whose Info
        /// differs only in letter case produce one entry.
        /// </summary>
        private bool HasUsbDeviceInList(string info)
        {
            return DevListView.Items.OfType<DevInfo>().Any(item => string.Equals(item.Info, info, StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// BLE entries are keyed by Address alone, so a device that changes its advertised name
        /// keeps its first entry.
        /// </summary>
        private bool HasBleDeviceInList(ulong address)
        {
            return DevListView.Items.OfType<DevInfo>().Any(item => item.Address == address);
        }
        /// <summary>
        /// The null and mode checks run on the event's thread before anything is dispatched. The
        /// arrays are treated as parallel pairs, and pairs past the shorter length are dropped: 3
        /// names with 2 addresses add at most 2 entries.
        /// </summary>
        private void BaseUSBCDCDevice_NewDeviceEvent(string[] _names, string[] _addrs)
        {
            if (_names == null || _addrs == null || GlobalSettingDataModel.ConnectModel != GlobalSettingDataModel.ConnectModelType.USB_Model)
            {
                return;
            }
            SafeDispatch($"{nameof(ConnectModePage)}.{nameof(BaseUSBCDCDevice_NewDeviceEvent)}", () =>
            {
                var count = Math.Min(_names.Length, _addrs.Length);
                for (var i = 0; i < count; i++)
                {
                    if (!HasUsbDeviceInList(_addrs[i]))
                    {
                        DevListView.Items.Add(new DevInfo(_names[i], _addrs[i]));
                    }
                }
            });
        }

        /// <summary>
        /// Matches on the address array only; the names are not read. Adds already skip duplicates,
        /// so removing the first match per address takes out the only one.
        /// </summary>
        private void BaseUSBCDCDevice_RemoveDeviceEvent(string[] _names, string[] _addrs)
        {
            if (_names == null || _addrs == null || GlobalSettingDataModel.ConnectModel != GlobalSettingDataModel.ConnectModelType.USB_Model)
            {
                return;
            }
            SafeDispatch($"{nameof(ConnectModePage)}.{nameof(BaseUSBCDCDevice_RemoveDeviceEvent)}", () =>
            {
                foreach (var _addr in _addrs)
                {
                    var removeItem = DevListView.Items.OfType<DevInfo>().FirstOrDefault(val => string.Equals(val.Info, _addr, StringComparison.OrdinalIgnoreCase));
                    if (removeItem != null)
                    {
                        DevListView.Items.Remove(removeItem);
                    }

                }
            });
        }

        /// <summary>
        /// Runs DeviceDisconnect on the event's own thread while holding the mutex. A flag of 1
        /// also empties the device list; any other value keeps the entries.
        /// </summary>
        private void BaseUSBCDCDevice_DisconnectedEvent(int _flag)
        {
            ConnectionMutex.WaitOne();
            try
            {
                HasActiveSessionOnPageEntry = false;
                DeviceDisconnect();
                if (_flag == 1)
                {
                    DevListView.Items.Clear();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"{nameof(BaseUSBCDCDevice_DisconnectedEvent)}: {ex}");
            }
            finally
            {
                ConnectionMutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// Stops the BLE scan if leaving BLE mode, then switches ConnectModel so that later BLE
        /// reports fail their mode check. It resets the shared device state and reopens USB so the
        /// list is rebuilt from fresh USB reports.
        /// </summary>
        private void USBModelRadioButton_Click(object sender, RoutedEventArgs e)
        {
            DevListView.Items.Clear();
            //切断処理
            switch (GlobalSettingDataModel.ConnectModel)
            {
                case GlobalSettingDataModel.ConnectModelType.USB_Model:
                    break;
                case GlobalSettingDataModel.ConnectModelType.BLE_Model:
                    GlobalSettingDataModel.BaseBLEDevice.CloseBLEScan();
                    break;
                default:
                    break;
            }
            //モデル変更処理
            GlobalSettingDataModel.ConnectModel = GlobalSettingDataModel.ConnectModelType.USB_Model;
            GlobalSettingDataModel.IsDeviceOn = false;
            GlobalSettingDataModel.DevName = "-";
            GlobalSettingDataModel.DeviceInfo = new DevInfoModel("-");
            //再接続準備処理
            GlobalSettingDataModel.BaseUSBCDCDevice.Open();
            StateLabel.Content = "Select USB Model";
        }
        /// <summary>
        /// Ignored during a manual connect. Otherwise the dispatch is queued asynchronously so the
        /// BLE thread is not blocked, and it acts only if the list is empty, meaning no scan result
        /// has shown this device yet.
        /// </summary>
        private void BaseBLEDevice_ConnectedEvent(TexBLEDevice.TexBLEDeviceInfo _args)
        {
            if (ExecuteConnection)
            {
                return;
            }
            SafeDispatch($"{nameof(ConnectModePage)}.{nameof(BaseBLEDevice_ConnectedEvent)}", () =>
            {
                if (DevListView.Items.Count == 0)
                {
                    // Reconnection is set before Disconnect so that the resulting DeviceDisconnect
                    // skips the message box and keeps ReconnDevInfo. That teardown is queued
                    // asynchronously, so it runs after this action has stored ReconnDevInfo.
                    this.Reconnection = true;
                    GlobalSettingDataModel.BaseBLEDevice.Disconnect();
                    this.ReconnDevInfo = new DevInfo(_args.Name, "", _args.Address);
                }
            }, async: true);
        }
        /// <summary>
        /// The mutex covers only clearing the flag and queuing the teardown. DeviceDisconnect and
        /// the list clear run later on the UI thread, after the mutex has been released.
        /// </summary>
        private void BaseBLEDevice_DisconnectedEvent()
        {
            ConnectionMutex.WaitOne();
            try
            {
                HasActiveSessionOnPageEntry = false;
                SafeDispatch($"{nameof(ConnectModePage)}.{nameof(BaseBLEDevice_DisconnectedEvent)}", () =>
                {
                    DeviceDisconnect();
                    DevListView.Items.Clear();
                }, async: true);
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"{nameof(BaseBLEDevice_DisconnectedEvent)}: {ex}");
            }
            finally
            {
                ConnectionMutex.ReleaseMutex();
            }
        }
        /// <summary>
        /// ConnectModel is switched to BLE before OpenBLE, so scan results reported right away pass
        /// the mode check in BaseBLEDevice_NewDeviceEvent.
        /// </summary>
        private void BLEModelRadioButton_Click(object sender, RoutedEventArgs e)
        {
            switch (GlobalSettingDataModel.ConnectModel)
            {
                case GlobalSettingDataModel.ConnectModelType.USB_Model:
                    GlobalSettingDataModel.BaseUSBCDCDevice.Close();
                    break;
                case GlobalSettingDataModel.ConnectModelType.BLE_Model:
                    break;
                default:
                    break;
            }
            DevListView.Items.Clear();
            GlobalSettingDataModel.IsDeviceOn = false;
            GlobalSettingDataModel.DevName = "-";
            GlobalSettingDataModel.DeviceInfo = new DevInfoModel("-");
            GlobalSettingDataModel.ConnectModel = GlobalSettingDataModel.ConnectModelType.BLE_Model;
            GlobalSettingDataModel.BaseBLEDevice.OpenBLE();
            StateLabel.Content = "Select BLE Model";
        }

        /// <summary>
        /// Ignores advertisements with an empty name or arriving outside BLE mode. The list add is
        /// dispatched synchronously, so the entry exists before the reconnect check below runs on
        /// the event's thread.
        /// </summary>
        private void BaseBLEDevice_NewDeviceEvent(TexBLEDevice.TexBLEDeviceInfo _args)
        {

            if (_args.Name == "" || GlobalSettingDataModel.ConnectModel != GlobalSettingDataModel.ConnectModelType.BLE_Model)
                return;
            SafeDispatch($"{nameof(ConnectModePage)}.{nameof(BaseBLEDevice_NewDeviceEvent)}", () =>
            {
                if (!HasBleDeviceInList(_args.Address))
                {
                    DevListView.Items.Add(new DevInfo(_args.Name, _args.ManufacturerData, _args.Address));
                }
            });
            if (Reconnection)
            {
                // A reconnect needs both the name and the address to match the remembered device.
                if (ReconnDevInfo != null && ReconnDevInfo.Name == _args.Name && ReconnDevInfo.Address == _args.Address)
                {
                    BLEConnection(ReconnDevInfo);

                    // BLEConnection only queues its work, so this flag is cleared before the
                    // reconnect has finished.
                    Reconnection = false;
                }

            }
        }
        /// <summary>
        /// Shows a starting label, then tries to connect on the thread pool and reports the result
        /// on the UI thread.
        /// </summary>
        private void BLEConnection(DevInfo devInfo)
        {
            // A reconnect starts on the BLE event's thread, so the label is set on the dispatcher.
            SafeDispatch($"{nameof(ConnectModePage)}.{nameof(BLEConnection)}.Start", () =>
            {
                StateLabel.Content = "Connectting BLE Device.(Estimated remaining 10 seconds.)";
            });
            RunGuardedAsync($"{nameof(ConnectModePage)}.{nameof(BLEConnection)}", () =>
            {
                var connectcount = 0;
                var IsSuccess = true;
                // ConnectAsync returns a bool here and is called once per loop test, so at most
                // six calls are made. The first failure sets connectcount to 1 and shows 5. The
                // sixth failure sets it to 6, shows 0, and since 6 > 5 the loop exits with
                // IsSuccess false.
                while (!GlobalSettingDataModel.BaseBLEDevice.ConnectAsync(devInfo.Name, devInfo.Address))
                {
                    connectcount++;
                    SafeDispatch($"{nameof(ConnectModePage)}.{nameof(BLEConnection)}.RetryState", () =>
                    {
                        StateLabel.Content = $"Connection failed and Try again.({6 - connectcount})";
                    });
                    if (connectcount > 5)
                    {
                        IsSuccess = false;
                        break;
                    }
                    else
                    {
                        if (GlobalSettingDataModel.BaseBLEDevice.IsConnected)
                        {
                            // A failed attempt that leaves the link connected is disconnected
                            // before the next one, and counts like any other.
                            GlobalSettingDataModel.BaseBLEDevice.Disconnect();
                            Thread.Sleep(1000);
                        }
                    }
                }
                var notifyStarted = false;
                // Success needs the loop to end on a true result, the link to still be up, and
                // StartNotify not to throw. Only notifyStarted decides which branch the UI takes.
                if (IsSuccess && GlobalSettingDataModel.BaseBLEDevice.IsConnected)
                {
                    try
                    {
                        GlobalSettingDataModel.BaseBLEDevice.StartNotify();
                        notifyStarted = true;
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine($"{nameof(BLEConnection)}: {ex}");
                        // The link is not kept open behind a failed connection.
                        GlobalSettingDataModel.BaseBLEDevice.Disconnect();
                    }
                }
                // Dispatched synchronously, so the worker waits for the UI update. On success the
                // Connect button and mode radios stay disabled and only Disconnect is enabled.
                // Both branches re-enable the list and Confirm and clear ExecuteConnection.
                SafeDispatch($"{nameof(ConnectModePage)}.{nameof(BLEConnection)}.Complete", () =>
                {
                    if (notifyStarted)
                    {
                        GlobalSettingDataModel.DevName = devInfo.Name;
                        GlobalSettingDataModel.DeviceInfo = new DevInfoModel(devInfo.Name);
                        GlobalSettingDataModel.IsDeviceOn = true;
                        ConnectBLEOkEvent?.Invoke();
                        DisconnectButton.IsEnabled = true;
                        StateLabel.Content = "Connected BLE Device Completed";
                    }
                    else
                    {
                        GlobalSettingDataModel.IsDeviceOn = false;
                        GlobalSettingDataModel.DeviceInfo = new DevInfoModel("-");
                        GlobalSettingDataModel.DevName = " - ";
                        AllControllerRestore();
                        DevListView.Items.Clear();
                        StateLabel.Content = "Connected BLE Device Failed";
                    }
                    DevListView.IsEnabled = true;
                    ConfirmButton.IsEnabled = true;
                    ExecuteConnection = false;
                });
            });
        }
        /// <summary>
        /// Shows the message box only if a device was on and the drop was not a planned reconnect.
        /// MessageBox.Show blocks until the user closes it.
        /// </summary>
        private void DeviceDisconnect()
        {
            if (GlobalSettingDataModel.IsDeviceOn && Reconnection == false)
            {
                MessageBox.Show("EVRAVAN-ONEとの通信が切断されました。", "EVRAVAN-ONE LogReader");
                GlobalSettingDataModel.IsDeviceOn = false;
            }
            if (GlobalSettingDataModel.DeviceInfo != null)
            {
                GlobalSettingDataModel.DeviceInfo.Name = "-";
            }
            GlobalSettingDataModel.DevName = "-";
            GlobalSettingDataModel.IsDeviceOn = false;
            // During a connect attempt or a reconnect the controls stay frozen and the remembered
            // device is kept; BLEConnection restores them when it finishes.
            // Reconnection stays set until the reconnect starts (BaseBLEDevice_NewDeviceEvent) or
            // a connect is started by hand.
            if (ExecuteConnection == false && Reconnection == false)
            {
                AllControllerRestore();
                StateLabel.Content = "Disconnect Device";
                ReconnDevInfo = null;
            }
        }
        /// <summary>
        /// Controls are re-enabled before the device call. DisconnectClick updates the label only
        /// if a device was actually on.
        /// </summary>
        private void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            DisconnectButton.IsEnabled = false;
            ConnectButton.IsEnabled = true;
            USBModelRadioButton.IsEnabled = true;
            BLEModelRadioButton.IsEnabled = true;
            switch (GlobalSettingDataModel.ConnectModel)
            {
                case GlobalSettingDataModel.ConnectModelType.USB_Model:
                    GlobalSettingDataModel.BaseUSBCDCDevice.Disconnect();
                    DisconnectClick("Disconnect USB Device");
                    break;
                case GlobalSettingDataModel.ConnectModelType.BLE_Model:
                    GlobalSettingDataModel.BaseBLEDevice.Disconnect();
                    DisconnectClick("Disconnect BLE Device");
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// The status label changes only when a device was marked on, so a second disconnect leaves
        /// the earlier message visible.
        /// </summary>
        private void DisconnectClick(string _info)
        {
            if (GlobalSettingDataModel.IsDeviceOn)
            {
                StateLabel.Content = _info;
            }
            GlobalSettingDataModel.IsDeviceOn = false;
            if (GlobalSettingDataModel.DeviceInfo != null)
            {
                GlobalSettingDataModel.DeviceInfo.Name = "-";
            }
            GlobalSettingDataModel.DevName = "-";
        }
        /// <summary>
        /// 接続ページのコントローラの制御をすべてできるようにする
        /// </summary>
        private void AllControllerRestore()
        {
            DevListView.IsEnabled = true;
            DisconnectButton.IsEnabled = false;
            ConnectButton.IsEnabled = true;
            USBModelRadioButton.IsEnabled = true;
            BLEModelRadioButton.IsEnabled = true;
            ConfirmButton.IsEnabled = true;
        }
        /// <summary>
        /// 接続ページのコントローラの制御をすべて無効にする
        /// </summary>
        private void AllControllerFreeze()
        {
            DevListView.IsEnabled = false;
            DisconnectButton.IsEnabled = false;
            ConnectButton.IsEnabled = false;
            USBModelRadioButton.IsEnabled = false;
            BLEModelRadioButton.IsEnabled = false;
            ConfirmButton.IsEnabled = false;
        }
        /// <summary>
        /// Freezes every control first; each early return restores them. The USB path then
        /// completes synchronously on the UI thread. The BLE path returns while still frozen, and
        /// BLEConnection unfreezes the controls when it finishes.
        /// </summary>
        private void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            AllControllerFreeze();
            HasActiveSessionOnPageEntry = false;
            if (DevListView.SelectedItem == null)
            {

                AllControllerRestore();
                StateLabel.Content = "Not selected Device";
                return;
            }
            // SelectedItem can hold an object that is not a DevInfo, so the as-cast gets its own
            // null check.
            var selectDevInfo = DevListView.SelectedItem as ConnectModePage.DevInfo;
            if (selectDevInfo == null)
            {
                AllControllerRestore();
                StateLabel.Content = "Not selected Device";
                return;
            }
            ExecuteConnection = true;
            // Clearing Reconnection abandons any pending reconnect, so an advertisement from the
            // remembered device no longer starts a second connection.
            Reconnection = false;
            switch (GlobalSettingDataModel.ConnectModel)
            {
                case GlobalSettingDataModel.ConnectModelType.USB_Model:
                    StateLabel.Content = "Connectting USB Device";
                    // On success the Connect button and mode radios stay disabled, and DeviceInfo
                    // is left as it was. Only the failure branch replaces it.
                    if (GlobalSettingDataModel.BaseUSBCDCDevice.Connect(selectDevInfo.Info))
                    {
                        GlobalSettingDataModel.IsDeviceOn = true;
                        GlobalSettingDataModel.DevName = selectDevInfo.Name;
                        ConnectUSBOkEvent?.Invoke();
                        DisconnectButton.IsEnabled = true;
                        StateLabel.Content = "Connected USB Device Completed";
                    }
                    else
                    {
                        GlobalSettingDataModel.IsDeviceOn = false;
                        GlobalSettingDataModel.DeviceInfo = new DevInfoModel("-");
                        GlobalSettingDataModel.DevName = " - ";
                        AllControllerRestore();
                        DevListView.Items.Clear();
                        StateLabel.Content = "Connected USB Device Failed";
                    }
                    DevListView.IsEnabled = true;
                    ConfirmButton.IsEnabled = true;
                    ExecuteConnection = false;
                    break;

                case GlobalSettingDataModel.ConnectModelType.BLE_Model:
                    BLEConnection(selectDevInfo);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Stops BLE scanning before leaving the page. ConfirmButtonEvent is raised only while a
        /// device is on, but navigation to the main page always happens. reloadDeviceInfo is true
        /// when the connection was made on this visit.
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            var reloadDeviceInfo = !HasActiveSessionOnPageEntry;
            switch (GlobalSettingDataModel.ConnectModel)
            {
                case GlobalSettingDataModel.ConnectModelType.USB_Model:
                    break;
                case GlobalSettingDataModel.ConnectModelType.BLE_Model:
                    GlobalSettingDataModel.BaseBLEDevice.CloseBLEScan();
                    break;
                default:
                    break;
            }

            if (GlobalSettingDataModel.IsDeviceOn)
            {
                ConfirmButtonEvent?.Invoke(reloadDeviceInfo);
            }
            GotoPageEvent?.Invoke(PageSwitchModel.PageType.MainPage);
        }
        /// <summary>
        /// デバイスリスト更新
        /// </summary>
        public void UpdateDevList()
        {
            // When a device is already connected, the list and transport are left untouched and
            // the session is marked as carried over.
            if (GlobalSettingDataModel.IsDeviceOn)
            {
                HasActiveSessionOnPageEntry = true;
                return;
            }
            HasActiveSessionOnPageEntry = false;
            DevListView.Items.Clear();
            // Open runs on the thread pool so the UI is not blocked. The list was cleared first,
            // so the reopened transport repopulates it through the new-device events.
            RunGuardedAsync($"{nameof(ConnectModePage)}.{nameof(UpdateDevList)}", () =>
            {
                switch (GlobalSettingDataModel.ConnectModel)
                {
                    case GlobalSettingDataModel.ConnectModelType.USB_Model:
                        GlobalSettingDataModel.BaseUSBCDCDevice.Open();
                        break;
                    case GlobalSettingDataModel.ConnectModelType.BLE_Model:
                        GlobalSettingDataModel.BaseBLEDevice.OpenBLE();
                        break;
                    default:
                        break;
                }
            });
        }
        /// <summary>
        /// USB entries store the reported address in Info and leave Address at 0. BLE entries store
        /// the manufacturer data in Info and are matched by Address.
        /// </summary>
        private class DevInfo
        {
            public string Name { get; set; }
            public string Info { get; set; }
            public ulong Address { get; set; }
            public DevInfo(string _name, string _info, ulong _addr = 0)
            {
                this.Name = _name;
                this.Info = _info;
                this.Address = _addr;
            }
        }
    }

}
