/*
 * Talks to a logger over USB or BLE. Each page event runs one or more exchanges on a worker
 * thread: a GeneralProtocolModel request is sent by Send, its answer is awaited by Receive, and
 * FindData picks the answer apart by sub-frame code. DeviceLock keeps exchanges from overlapping,
 * because BLE packets arriving at any time go into BLERecvData and USB is polled through ReadData,
 * so only one request may be waiting for an answer. Connecting copies device details into the
 * pages and SaveToCSV, the time setting page fixes ExportTimes, and the export reads records in
 * chunks into SaveToCSV for each attempt it asks for.
 */
using LogReader.Data;
using LogReader.Models;
using LogReader.ViewModels;
using LogReader.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace LogReader
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// Shows the pages through PageSelectViewModel and answers their events by asking the device.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each page is created once and kept for the window's life, so switching back returns to
        /// the same page object.
        /// </summary>
        private readonly PageSelectViewModel PageSelect = new();
        private readonly MainPage MainPageInside = new();
        private readonly ConnectModePage ConnectModePageInside = new();
        private readonly RecordTimeSettingPage RecordTimeSettingPageInside = new();
        private readonly ResettingPage ResettingPageInside = new();
        private readonly PasswordResettingPage PasswordResettingPageInside = new();
        private readonly RecordDeletePage RecordDeletePageInside = new();
        /// <summary>
        /// Holds the export session: device name, serial number, versions and time range are set on
        /// it when they become known, and the records of each attempt are added to it.
        /// </summary>
        private readonly SaveToCSVViewModel SaveToCSV = new();

        /// <summary>
        /// 出力する時間範囲（RecordTimeSettingPageで設定）
        /// </summary>
        private DateTime[] ExportTimes = new DateTime[2];

        /// <summary>
        /// BLEの送受信もUSBと同じ形式（ヘッダEE 5A＋チェックサム）でパケット化する
        /// </summary>
        private readonly DataPack BLEDataPack = new(new byte[2] { 0xEE, 0x5A }, true);
        /// <summary>
        /// Complete BLE packets waiting for Receive. It is filled by the receive event and emptied
        /// by worker threads, so every access locks the queue itself.
        /// </summary>
        private readonly Queue<byte[]> BLERecvData = new();

        /// <summary>
        /// One conversation with the device at a time.
        /// </summary>
        private readonly object DeviceLock = new();

        /// <summary>
        /// Receive waits this long for each answer. Because Receive is called once per packet, each
        /// packet of a split log answer gets its own wait.
        /// </summary>
        private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Records one ReturnLogData sub-frame can carry: at most 254 bytes, less Index, PackNum,
        /// PackIndex and Num.
        /// </summary>
        private static readonly byte RecordsPerAnswer = (byte)((254 - 7) / LogDataModel.DataFormatSize);

        public MainWindow()
        {
            InitializeComponent();

            // PageSelect exposes these page objects to the XAML. It becomes the DataContext once
            // they are all set.
            PageSelect.MainPage = MainPageInside;
            PageSelect.ConnectModePage = ConnectModePageInside;
            PageSelect.RecordTimeSettingPage = RecordTimeSettingPageInside;
            PageSelect.ResettingPage = ResettingPageInside;
            PageSelect.PasswordResettingPage = PasswordResettingPageInside;
            PageSelect.RecordDeletePage = RecordDeletePageInside;
            DataContext = PageSelect;

            // Every page navigates through GotoPage, which refreshes the target page before
            // showing it.
            MainPageInside.GotoPageEvent += GotoPage;
            ConnectModePageInside.GotoPageEvent += GotoPage;
            RecordTimeSettingPageInside.GotoPageEvent += GotoPage;
            ResettingPageInside.GotoPageEvent += GotoPage;
            PasswordResettingPageInside.GotoPageEvent += GotoPage;
            RecordDeletePageInside.GotoPageEvent += GotoPage;

            ConnectModePageInside.ConfirmButtonEvent += ConnectModePage_ConfirmButtonEvent;
            RecordTimeSettingPageInside.SettingOkEvent += RecordTimeSettingPage_SettingOkEvent;
            MainPageInside.exportToCSVEvent += MainPage_exportToCSVEvent;
            ResettingPageInside.resetEvent += ResettingPage_resetEvent;
            PasswordResettingPageInside.resPasswordEvent += PasswordResettingPage_resPasswordEvent;
            RecordDeletePageInside.DeleteRecordEvent += RecordDeletePage_DeleteRecordEvent;
            // BLE data is unpacked as it arrives, whether or not a request is pending, and is kept
            // until Receive takes it.
            GlobalSettingDataModel.BaseBLEDevice.RecvDataEvent += BaseBLEDevice_RecvDataEvent;

            // Starting on the main page also pushes the stored device name into it.
            GotoPage(PageSwitchModel.PageType.MainPage);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            // The window handle exists only from this point, so the USB device hook is attached
            // here rather than in the constructor.
            base.OnSourceInitialized(e);
            // USBポートの追加・削除はWM_DEVICECHANGEで通知される
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(GlobalSettingDataModel.BaseUSBCDCDevice.UsbDeviceEvent);
        }

        protected override void OnClosed(EventArgs e)
        {
            // Closing releases both transports; the BLE scan is stopped as well as any connection.
            GlobalSettingDataModel.BaseUSBCDCDevice.Close();
            GlobalSettingDataModel.BaseBLEDevice.Disconnect();
            GlobalSettingDataModel.BaseBLEDevice.CloseBLEScan();
            base.OnClosed(e);
        }

        /// <summary>
        /// ページ切り替え
        /// </summary>
        private void GotoPage(PageSwitchModel.PageType _index)
        {
            string _name = GlobalSettingDataModel.DevName;
            // Pages that show the device name get the current DevName before they appear. The
            // connect page refreshes its device list instead, and any other page type is only
            // switched to.
            switch (_index)
            {
                case PageSwitchModel.PageType.MainPage:
                    MainPageInside.SetDevName(_name);
                    break;
                case PageSwitchModel.PageType.RecordTimeSettingPage:
                    RecordTimeSettingPageInside.SetDevName(_name);
                    break;
                case PageSwitchModel.PageType.ResettingPage:
                    ResettingPageInside.SetDevName(_name);
                    break;
                case PageSwitchModel.PageType.PasswordResettingPage:
                    PasswordResettingPageInside.SetDevName(_name);
                    break;
                case PageSwitchModel.PageType.RecordDeletePage:
                    RecordDeletePageInside.SetDevName(_name);
                    break;
                case PageSwitchModel.PageType.ConnectModePage:
                    ConnectModePageInside.UpdateDevList();
                    break;
            }
            PageSelect.SetPageIndex(_index);
        }

        private void BaseBLEDevice_RecvDataEvent(byte[] _data)
        {
            lock (BLERecvData)
            {
                // One notification can hold part of a packet, one packet or several. The first
                // Unpack takes the new bytes, and each Unpack(null) returns a further buffered
                // packet until none is complete.
                for (byte[]? _pack = BLEDataPack.Unpack(_data); _pack != null; _pack = BLEDataPack.Unpack(null))
                {
                    BLERecvData.Enqueue(_pack);
                }
            }
        }

        /// <summary>
        /// 要求を送信する（USBではTexUSBCDCDeviceがパケット化する）
        /// </summary>
        private bool Send(GeneralProtocolModel _protocol)
        {
            byte[]? _request = _protocol.GetPackResult();
            if (_request == null)
            {
                return false;
            }
            switch (GlobalSettingDataModel.ConnectModel)
            {
                case GlobalSettingDataModel.ConnectModelType.USB_Model:
                    // Drops any partial answer left from an earlier exchange, so it cannot be
                    // mixed with the reply to this request.
                    GlobalSettingDataModel.BaseUSBCDCDevice.ResetReceiveState();
                    return GlobalSettingDataModel.BaseUSBCDCDevice.SendData(_request);
                case GlobalSettingDataModel.ConnectModelType.BLE_Model:
                    byte[]? _frame;
                    // Under the same lock as the receive event, stale packets and half-unpacked
                    // bytes are discarded before framing. The next packet Receive dequeues
                    // therefore arrives after this request.
                    lock (BLERecvData)
                    {
                        BLERecvData.Clear();
                        BLEDataPack.Reset();
                        _frame = BLEDataPack.Pack(_request);
                    }
                    if (_frame == null)
                    {
                        return false;
                    }
                    // SendData gives no result here, so a framed request counts as sent.
                    GlobalSettingDataModel.BaseBLEDevice.SendData(_frame);
                    return true;
                // With no transport selected nothing is sent, and the caller sees a failed
                // exchange.
                default:
                    return false;
            }
        }

        /// <summary>
        /// 応答を一つ待って解析する。時間内に応答がなければnull
        /// </summary>
        private List<GeneralProtocolModel.SmallUnitFrame>? Receive(GeneralProtocolModel _protocol)
        {
            // The deadline uses the wall clock. Polling every 10 ms allows at most about 300 tries
            // in the 3 seconds.
            DateTime _limit = DateTime.Now + AnswerTimeout;
            while (DateTime.Now < _limit)
            {
                byte[]? _data;
                if (GlobalSettingDataModel.ConnectModel == GlobalSettingDataModel.ConnectModelType.BLE_Model)
                {
                    lock (BLERecvData)
                    {
                        BLERecvData.TryDequeue(out _data);
                    }
                }
                else
                {
                    _data = GlobalSettingDataModel.BaseUSBCDCDevice.ReadData();
                }
                // AnalysisData is fed each chunk in turn and returns false until it holds a whole
                // answer; only then is the parsed list returned.
                if (_data != null && _protocol.AnalysisData(_data))
                {
                    return _protocol.GetAnalysisResult();
                }
                // The thread pauses between polls whether or not data came, so an idle transport
                // does not spin.
                Thread.Sleep(10);
            }
            // Callers treat null as no answer.
            return null;
        }

        private List<GeneralProtocolModel.SmallUnitFrame>? Ask(GeneralProtocolModel _protocol)
        {
            // No receive is tried when sending fails.
            return Send(_protocol) ? Receive(_protocol) : null;
        }

        /// <summary>
        /// 応答から指定したコードのサブフレームのデータを取り出す。ないときはnull
        /// </summary>
        private static byte[]? FindData(List<GeneralProtocolModel.SmallUnitFrame>? _answer, GeneralProtocolData.Code _code)
        {
            // A null answer gives null; otherwise the first sub-frame with that code supplies the
            // data.
            return _answer?.Find(suf => suf.Code == _code).Data;
        }

        /// <summary>
        /// 接続後のデバイス情報（バージョン、シリアル番号、デバイス名、記録時間範囲）
        /// </summary>
        private void ConnectModePage_ConfirmButtonEvent(bool _reload)
        {
            // Without a reload request nothing is read from the device.
            if (!_reload)
            {
                return;
            }
            Task.Run(() =>
            {
                // Four requests are added to one protocol object and sent in a single exchange.
                // The answer holds a sub-frame for each code, which FindData picks out below.
                var _protocol = new GeneralProtocolModel();
                _protocol.GetVersion();
                _protocol.GetSerialNumberAdd2Pack();
                _protocol.GetDeviceName();
                _protocol.GetLogTimeRangeAdd2Pack();
                List<GeneralProtocolModel.SmallUnitFrame>? _answer;
                // The lock is held only for the exchange, so parsing below does not block other
                // device work.
                lock (DeviceLock)
                {
                    _answer = Ask(_protocol);
                }
                // With no answer, the device info and the pages keep their previous values.
                if (_answer == null)
                {
                    return;
                }
                string[]? _versions = _protocol.ReturnVersion(FindData(_answer, GeneralProtocolData.Code.ReturnVersion)!);
                // ElementAtOrDefault turns a missing main or TFT version into an empty string
                // instead of an exception.
                string _mainversion = _versions?.ElementAtOrDefault(0) ?? string.Empty;
                string _tftversion = _versions?.ElementAtOrDefault(1) ?? string.Empty;
                string _serialnumber = _protocol.ReturnSerialNumberFDA(FindData(_answer, GeneralProtocolData.Code.ReturnSerialNumber)!);
                string _name = _protocol.ReturnDeviceName(FindData(_answer, GeneralProtocolData.Code.ReturnDeviceName)!);
                DateTime[] _times = _protocol.ReturnLogTimeRangeFDA(FindData(_answer, GeneralProtocolData.Code.ReturnLogTimeRange)!)!;

                // Results are applied on the UI thread, because they update pages and shared
                // settings that the UI reads.
                Dispatcher.Invoke(() =>
                {
                    GlobalSettingDataModel.DeviceInfo.Name = _name;
                    GlobalSettingDataModel.DeviceInfo.MainVersion = _mainversion;
                    GlobalSettingDataModel.DeviceInfo.TFTVersion = _tftversion;
                    GlobalSettingDataModel.DeviceInfo.SerialNumber = _serialnumber;
                    GlobalSettingDataModel.DevName = _name;
                    MainPageInside.SetDevName(_name);
                    SaveToCSV.SetDevName(_name);
                    SaveToCSV.SetSerialNumber(_serialnumber);
                    SaveToCSV.MainVersion = _mainversion;
                    SaveToCSV.TFTVersion = _tftversion;
                    RecordTimeSettingPageInside.SetLogTimeRange(_times);
                });
            });
        }

        private void RecordTimeSettingPage_SettingOkEvent(DateTime[] _times)
        {
            // A new two-element array is stored, so later changes to the page's array do not move
            // the export range.
            ExportTimes = new DateTime[] { _times[0], _times[1] };
            MainPageInside.SetTimeRange(_times[0], _times[1]);
            SaveToCSV.SetTimeRange(_times[0], _times[1]);
        }

        /// <summary>
        /// CSV出力：温度ログデータを二回読み込み、比較して一つを保存する
        /// </summary>
        private void MainPage_exportToCSVEvent()
        {
            SaveToCSV.SetConnectdMode(GlobalSettingDataModel.ConnectModel);
            // When Create refuses, the state text and start button are reset and nothing is sent
            // to the device.
            if (!SaveToCSV.Create())
            {
                MainPageInside.SetStateContent("");
                MainPageInside.SetStartButtonEnabled(true);
                return;
            }
            // The whole read holds DeviceLock across all attempts, so no other command can slip
            // between the chunked reads.
            Task.Run(() =>
            {
                string _message;
                lock (DeviceLock)
                {
                    if (ReadLogAttempts())
                    {
                        // FinalizeExport produces the result message once every attempt has been
                        // read.
                        _message = SaveToCSV.FinalizeExport().Message;
                    }
                    else
                    {
                        // A failed read discards the session, so the next export starts fresh.
                        SaveToCSV.ResetSession();
                        _message = "温度ログデータを取得できませんでした。";
                    }
                }
                // Progress bar, state text and button are reset after both success and failure,
                // before the message appears.
                MainPageInside.SetProcessBarVisibility(false);
                MainPageInside.SetStateContent("");
                MainPageInside.SetStartButtonEnabled(true);
                MessageBox.Show(_message, "EVRAVAN-ONE LogReader");
            });
        }

        /// <summary>
        /// Reads the chosen range once for each attempt. False when the device stops answering.
        /// </summary>
        private bool ReadLogAttempts()
        {
            // One protocol object serves every request of every attempt.
            var _protocol = new GeneralProtocolModel();
            do
            {
                // A false from StartAttempt ends the read as a failure before anything is sent.
                if (!SaveToCSV.StartAttempt())
                {
                    return false;
                }
                MainPageInside.SetStateContent($"温度ログデータを読み込んでいます...({SaveToCSV.CurrentAttemptNumber}/{SaveToCSV.TotalAttemptCount})");

                // Each attempt asks again how many records fall within ExportTimes; that count
                // becomes the progress bar maximum.
                _protocol.SetTimeRangeForLogDataAdd2Pack(ExportTimes[0], ExportTimes[1]);
                byte[]? _sizedata = FindData(Ask(_protocol), GeneralProtocolData.Code.ReturnLogDataSize);
                if (_sizedata == null)
                {
                    return false;
                }
                uint _size = _protocol.ReturnLogDataSizeFDA(_sizedata);
                uint _read = 0;
                MainPageInside.SetProcessBarMaxValue(_size);
                MainPageInside.SetProcessBarValue(0);
                MainPageInside.SetProcessBarVisibility(true);

                // Records are requested in chunks of RecordsPerAnswer starting at index zero, and
                // the last chunk asks only for what is left. For example, 50 records at 19 per
                // answer give requests of 19 at 0, 19 at 19 and 12 at 38.
                for (uint _index = 0; _index < _size; _index += RecordsPerAnswer)
                {
                    _protocol.GetNextLogDataAdd2Pack(_index, (byte)Math.Min(_size - _index, RecordsPerAnswer));
                    // The request is sent once and its packets are then received one by one, which
                    // is why Ask is not used here.
                    if (!Send(_protocol))
                    {
                        return false;
                    }
                    // 一つの応答が複数のパケットに分かれることがある（PackNum）
                    for (int _packets = 0; ; )
                    {
                        // A packet missing within its timeout fails the whole read.
                        byte[]? _logdata = FindData(Receive(_protocol), GeneralProtocolData.Code.ReturnLogData);
                        if (_logdata == null)
                        {
                            return false;
                        }
                        GeneralProtocolModel.LogData _log = _protocol.ReturnLogDataFDA(_logdata);
                        SaveToCSV.Add(_log.Data);
                        // Progress counts records, not bytes: the data length divided by the
                        // record size.
                        _read += (uint)(_log.Data.Length / LogDataModel.DataFormatSize);
                        MainPageInside.SetProcessBarValue(_read);
                        // Packets are read until PackNum of them have arrived. A PackNum of zero
                        // or one still reads exactly one packet.
                        if (++_packets >= _log.PackNum)
                        {
                            break;
                        }
                    }
                }

                _protocol.SetEndLogDataReadAdd2Pack();
                // The end-of-read command is sent, but its answer is not checked.
                Ask(_protocol);
            } while (SaveToCSV.HasMoreAttempts && SaveToCSV.AdvanceToNextAttempt());
            // Reached once the attempts are done. AdvanceToNextAttempt is called only while
            // HasMoreAttempts is true, and a false from it also ends the loop with success.
            return true;
        }

        /// <summary>
        /// Sends one command off the UI thread and says in a MessageBox whether it worked.
        /// </summary>
        private void SendCommand(Action<GeneralProtocolModel> _add2pack, Func<GeneralProtocolModel, List<GeneralProtocolModel.SmallUnitFrame>?, bool> _isdone, string _done, string _failed, string _caption)
        {
            // Each command builds its own protocol object on a worker thread, and the device lock
            // covers only the exchange.
            Task.Run(() =>
            {
                var _protocol = new GeneralProtocolModel();
                _add2pack(_protocol);
                bool _ok;
                lock (DeviceLock)
                {
                    // On timeout or send failure _isdone receives a null answer and decides
                    // success from it.
                    _ok = _isdone(_protocol, Ask(_protocol));
                }
                // The message box is shown from the worker thread.
                MessageBox.Show(_ok ? _done : _failed, _caption);
            });
        }

        /// <summary>
        /// 出荷状態に初期化
        /// </summary>
        private void ResettingPage_resetEvent()
        {
            // The reset counts as done when a ResponeIntial sub-frame is present at all; its
            // content is not read.
            SendCommand(_protocol => _protocol.InitialSystem(),
                (_protocol, _answer) => FindData(_answer, GeneralProtocolData.Code.ResponeIntial) != null,
                "出荷状態への初期化が完了しました。\nEVRAVAN-ONEを再起動します。", "出荷設定への初期化に失敗しました。", "設定初期化");
        }

        /// <summary>
        /// パスワードリセット
        /// </summary>
        private void PasswordResettingPage_resPasswordEvent()
        {
            // Success comes from ResponeResetPasswordFDA reading the returned sub-frame, not from
            // the sub-frame merely being there.
            SendCommand(_protocol => _protocol.ResetPassword(),
                (_protocol, _answer) => _protocol.ResponeResetPasswordFDA(FindData(_answer, GeneralProtocolData.Code.ResponeResetPassword)!),
                "パスワードを初期化しました。", "パスワードの初期化に失敗しました。", "Password Reset");
        }

        /// <summary>
        /// 温度ログデータの消去
        /// </summary>
        private void RecordDeletePage_DeleteRecordEvent()
        {
            // As with the password reset, ResponeDeleteLogDataFDA reads the returned sub-frame to
            // decide success.
            SendCommand(_protocol => _protocol.DeleteLogData(),
                (_protocol, _answer) => _protocol.ResponeDeleteLogDataFDA(FindData(_answer, GeneralProtocolData.Code.ResponeDeleteLogData)!),
                "温度ログデータを消去しました。", "温度ログデータの消去に失敗しました。", "温度ログデータの消去");
        }
    }
}
