/*
 * Main page of the log reader, which sends the user to other pages or starts a log export through
 * events that the hosting code subscribes to. Every button handler first checks the shared
 * connection state in GlobalSettingDataModel, and the reset, delete and password actions go ahead
 * only over a USB connection. The public setters run their UI updates on the dispatcher through
 * SafeInvoke, so background work can update the status label, progress bar, start button and time
 * range. The host must subscribe GotoPageEvent and exportToCSVEvent before any clicks, or those
 * buttons only show messages or do nothing.
 */
using LogReader.Models;
using System;
using System.Windows;
using System.Windows.Controls;


namespace LogReader.Views
{
    /// <summary>
    /// MainPage.xaml の相互作用ロジック
    /// </summary>
    public partial class MainPage : Page
    {
        string DevName = string.Empty;

        /// <summary>
        /// Every navigation from this page goes through this event with the target page type, and
        /// the host does the actual page switch.
        /// </summary>
        public delegate void gotoPage(PageSwitchModel.PageType _pageindex);
        public event gotoPage GotoPageEvent;

        /// <summary>
        /// Raised by the Start button only when the device is connected. The Start button stays
        /// disabled after it is raised until something calls SetStartButtonEnabled(true).
        /// </summary>
        public delegate void exportToCSV();
        public event exportToCSV exportToCSVEvent;

        /// <summary>
        /// Time of the last accepted Start click. It starts at construction time, so Start clicks
        /// within two seconds of the page being created are also ignored.
        /// </summary>
        DateTime StartButtonClickTime = DateTime.Now;

        /// <summary>
        /// Holds the range last passed to SetTimeRange, with the start at index 0 and the end at
        /// index 1.
        /// </summary>
        DateTime[] Times = new DateTime[2];

        public MainPage()
        {
            InitializeComponent();

            Times = new DateTime[2];

            TimeSettingButton.Click += TimeSettingButton_Click;
            StartButton.Click += StartButton_Click;
            ResettingButton.Click += ResettingButton_Click;
            RecordDeleteButton.Click += RecordDeleteButton_Click;
            PasswordResettingButton.Click += PasswordResettingButton_Click;
            ConnectModeButton.Click += ConnectModeButton_Click;

            // The progress bar starts hidden; callers show it with SetProcessBarVisibility(true)
            // while a transfer runs.
            SetProcessBarVisibility(false);
        }

        private void ConnectModeButton_Click(object sender, RoutedEventArgs e)
        {
            // The "initialising device list" status is shown only when there is a subscriber that
            // will actually navigate.
            if (GotoPageEvent != null)
            {
                SetStateContent("通信できるデバイスのリストを初期化しています...");
                GotoPageEvent?.Invoke(PageSwitchModel.PageType.ConnectModePage);
            }

            // Start is re-enabled whether or not navigation happened, so a button left disabled by
            // an earlier export becomes usable again.
            if (!StartButton.IsEnabled)
            {
                SetStartButtonEnabled(true);


            }
        }

        private void PasswordResettingButton_Click(object sender, RoutedEventArgs e)
        {
            if (!GlobalSettingDataModel.IsDeviceOn)
            {
                MessageBox.Show("EVRAVAN-ONEが接続されていません。", "LogReader Error");
                return;
            }
            // Only a USB connection navigates. BLE shows an explanation, and any other connection
            // type reaches default and does nothing.
            switch (GlobalSettingDataModel.ConnectModel)
            {
                case GlobalSettingDataModel.ConnectModelType.USB_Model:
                    GotoPageEvent?.Invoke(PageSwitchModel.PageType.PasswordResettingPage);
                    break;
                case GlobalSettingDataModel.ConnectModelType.BLE_Model:
                    MessageBox.Show("BLEで接続している場合は使用できません。\nパスワードリセット機能はUSBで接続している時のみ対応しています。", "LogReader Error");
                    return;
                default:
                    break;
            }
        }

        private void RecordDeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (!GlobalSettingDataModel.IsDeviceOn)
            {
                MessageBox.Show("EVRAVAN-ONEが接続されていません。", "LogReader Error");
                return;
            }
            switch (GlobalSettingDataModel.ConnectModel)
            {
                case GlobalSettingDataModel.ConnectModelType.USB_Model:
                    GotoPageEvent?.Invoke(PageSwitchModel.PageType.RecordDeletePage);
                    break;
                case GlobalSettingDataModel.ConnectModelType.BLE_Model:
                    MessageBox.Show("BLEで接続している場合は使用できません。\n温度ログデータの消去はUSBで接続している時のみ対応しています。", "LogReader Error");
                    break;
                default:
                    break;
            }
        }

        private void ResettingButton_Click(object sender, RoutedEventArgs e)
        {
            if (!GlobalSettingDataModel.IsDeviceOn)
            {
                MessageBox.Show("EVRAVAN-ONEが接続されていません。", "LogReader Error");
                return;
            }
            switch (GlobalSettingDataModel.ConnectModel)
            {
                case GlobalSettingDataModel.ConnectModelType.USB_Model:
                    //出荷状態に初期化
                    GotoPageEvent?.Invoke(PageSwitchModel.PageType.ResettingPage);
                    break;
                case GlobalSettingDataModel.ConnectModelType.BLE_Model:
                    MessageBox.Show("BLEで接続している場合は使用できません。\n出荷状態に初期化する機能はUSBで接続している時のみ対応しています。", "LogReader Error");
                    break;
                default:
                    break;
            }

        }

        /// <summary>
        /// Start is disabled before the debounce check, so the button cannot be clicked again while
        /// this handler decides what to do.
        /// </summary>
        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            SetStartButtonEnabled(false);

            // Debounce: if the last accepted click was at t=0, a click at t=1.5s is rejected here
            // and the button is re-enabled, while a click at t=2.1s passes.
            if (DateTime.Now.Subtract(StartButtonClickTime).TotalSeconds < 2.0)
            {
                SetStartButtonEnabled(true);
                return;
            }

            // The timestamp is updated only for accepted clicks, so rejected clicks do not extend
            // the two-second window.
            StartButtonClickTime = DateTime.Now;

            SetStateContent("温度ログデータを調べています...");

            // On success the button stays disabled and the status text stays set for the export
            // handler. On failure both are reset here.
            if (exportToCSVEvent != null && GlobalSettingDataModel.IsDeviceOn)
            {
                exportToCSVEvent();
            }
            else
            {
                MessageBox.Show("EVRAVAN-ONEが接続されていません。", "LogReader Error");
                SetStateContent("");
                SetStartButtonEnabled(true);
            }

        }

        private void TimeSettingButton_Click(object sender, RoutedEventArgs e)
        {
            if (!GlobalSettingDataModel.IsDeviceOn)
            {
                MessageBox.Show("EVRAVAN-ONEが接続されていません。", "LogReader Error");
                return;
            }

            // The device check above runs first, so a disconnected device shows the error even
            // when no subscriber is attached.
            if (GotoPageEvent != null)
            {
                GotoPageEvent(PageSwitchModel.PageType.RecordTimeSettingPage);
            }
        }

        /// <summary>
        /// デバイス名のバインディング
        /// </summary>
        /// <param name="_devinfo"></param>
        public void BindingDevName(DevInfoModel _devinfo)
        {
            // The text box's XAML bindings resolve against this model. The assignment is not
            // dispatched, so it must be called on the UI thread.
            DeviceNameTextBox.DataContext = _devinfo;
        }

        /// <summary>
        /// Runs the action synchronously on the UI thread through Dispatcher.Invoke. Any exception
        /// from the action is caught and discarded, and finallyAction then runs on the UI thread.
        /// Because of this, callers get no signal when an update fails.
        /// </summary>
        private void SafeInvoke(string operationName, Action action, Action? finallyAction = null)
        {

            Dispatcher.Invoke(() =>
            {
                try
                {
                    action();
                }
                catch (Exception)
                {
                }
                finally
                {
                    finallyAction?.Invoke();
                }
            });
        }

        /// <summary>
        /// デバイス名設定
        /// </summary>
        /// <param name="_name"></param>
        public void SetDevName(string _name)
        {
            // Unlike the SafeInvoke-based setters, this writes the control directly and therefore
            // needs the UI thread.
            DeviceNameTextBox.Text = _name;
        }

        /// <summary>
        /// 時刻の範囲を記録して表示する
        /// </summary>
        /// <param name="_starttime"></param>
        /// <param name="_endtime"></param>
        public void SetTimeRange(DateTime _starttime, DateTime _endtime)
        {
            // For example, a start of 5 March 2024 07:00 and an end of 6 March 2024 18:59 display
            // as 2024年3月5日7時 ~ 2024年3月6日18時.
            SafeInvoke("MainPage.SetTimeRange", () =>
            {
                Times[0] = _starttime;
                Times[1] = _endtime;

                // The parts are not zero-padded, and minutes and seconds are dropped, so only the
                // hour of each end is shown.
                TimeTextBlock.Text = _starttime.Year.ToString() + "年" + _starttime.Month.ToString() + "月" + _starttime.Day.ToString() + "日" + _starttime.Hour.ToString() + "時 ~ "
                    + _endtime.Year.ToString() + "年" + _endtime.Month.ToString() + "月" + _endtime.Day.ToString() + "日" + _endtime.Hour.ToString() + "時";
            });
        }

        /// <summary>
        /// スレッドセーフに状態表示ラベルを操作する
        /// </summary>
        /// <param name="_content"></param>
        public void SetStateContent(string _content)
        {
            SafeInvoke("MainPage.SetStateContent", () =>
            {
                StateLabel.Content = _content;
            });
        }

        /// <summary>
        /// プログレスバーの最大値を設定する
        /// </summary>
        /// <param name="_val"></param>
        public void SetProcessBarMaxValue(int _val)
        {
            // Maximum is a double, so both the int and uint overloads convert implicitly. Set the
            // maximum before the value, because the progress bar clamps Value to Maximum.
            SafeInvoke("MainPage.SetProcessBarMaxValue.Int", () =>
            {
                LogTransfromPB.Maximum = _val;
            });
        }

        /// <summary>
        /// プログレスバーの最大値を設定する
        /// </summary>
        /// <param name="_val"></param>
        public void SetProcessBarMaxValue(uint _val)
        {
            SafeInvoke("MainPage.SetProcessBarMaxValue.UInt", () =>
            {
                LogTransfromPB.Maximum = _val;
            });
        }

        /// <summary>
        /// プログレスバーの値を設定する
        /// </summary>
        /// <param name="_val"></param>
        public void SetProcessBarValue(int _val)
        {
            SafeInvoke("MainPage.SetProcessBarValue.Int", () =>
            {
                LogTransfromPB.Value = _val;
            });
        }

        /// <summary>
        /// プログレスバーの値を設定する
        /// </summary>
        /// <param name="_val"></param>
        public void SetProcessBarValue(uint _val)
        {
            SafeInvoke("MainPage.SetProcessBarValue.UInt", () =>
            {
                LogTransfromPB.Value = _val;
            });
        }

        /// <summary>
        /// プログレスバーの表示・非表示
        /// </summary>
        /// <param name="_val"></param>
        public void SetProcessBarVisibility(bool _val)
        {
            SafeInvoke("MainPage.SetProcessBarVisibility", () =>
            {
                // Hidden rather than Collapsed keeps the bar's layout space, so the page does not
                // reflow when it appears. IsEnabled follows visibility.
                LogTransfromPB.Visibility = _val ? Visibility.Visible : Visibility.Hidden;
                LogTransfromPB.IsEnabled = _val;
            });
        }

        /// <summary>
        /// ログ出力ボタンの有効・無効
        /// </summary>
        /// <param name="_val"></param>
        public void SetStartButtonEnabled(bool _val)
        {
            SafeInvoke("MainPage.SetStartButtonEnabled", () =>
            {
                StartButton.IsEnabled = _val;
            });
        }

        /// <summary>
        /// プログレスバーが表示されているのか
        /// </summary>
        /// <returns></returns>
        public bool GetProcessBarVisibility()
        {
            // Dispatcher.Invoke is synchronous, so res is assigned before it is returned. If the
            // lambda throws, SafeInvoke discards the exception and false is returned.
            bool res = false;
            SafeInvoke("MainPage.GetProcessBarVisibility", () =>
            {
                res = LogTransfromPB.Visibility == Visibility.Visible;
            });
            return res;
        }

    }
}
