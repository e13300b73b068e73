/*
 * Page for choosing the start and end hours used when exporting logs, entered as year, month, day
 * and hour text boxes. A shared PreviewTextInput handler filters keystrokes: only digits are
 * accepted, month, hour and day are range-checked, and the box is cleared when a typed value goes
 * out of range. ReadLogTimeRange or SetLogTimeRange fill the boxes, raise SettingOkEvent with the
 * full range and record it in BaseTimes. TimeSettingButton then accepts a user range only if it
 * overlaps BaseTimes and is in order, and reports it through SettingOkEvent.
 */
using LogReader.Models;
using LogReader.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brush = System.Windows.Media.Brush;
using TextBox = System.Windows.Controls.TextBox;

namespace LogReader.Views
{
    /// <summary>
    /// RecordTimeSettingPage.xaml の相互作用ロジック
    /// </summary>
    public partial class RecordTimeSettingPage : Page
    {
        public delegate void gotoPage(PageSwitchModel.PageType _pageindex);
        public event gotoPage? GotoPageEvent;

        /// <summary>
        /// The allowed range, with the start at index 0 and the end at index 1. Until
        /// SetBaseTimeRange runs, both are DateTime.MinValue, so every user-entered range is
        /// rejected because its start is later than BaseTimes[1].
        /// </summary>
        DateTime[] BaseTimes = new DateTime[2];

        public RecordTimeSettingPage()
        {
            InitializeComponent();

            TimeSettingButton.Click += TimeSettingButton_Click;
            ConfirmButton.Click += ConfirmButton_Click;

            // All eight boxes share one handler, which tells them apart by comparing the sender
            // with each field.
            StartTime_Year.PreviewTextInput += Comm_PreviewTextInput;
            StartTime_Month.PreviewTextInput += Comm_PreviewTextInput;
            StartTime_Day.PreviewTextInput += Comm_PreviewTextInput;
            StartTime_Hour.PreviewTextInput += Comm_PreviewTextInput;
            EndTime_Year.PreviewTextInput += Comm_PreviewTextInput;
            EndTime_Month.PreviewTextInput += Comm_PreviewTextInput;
            EndTime_Day.PreviewTextInput += Comm_PreviewTextInput;
            EndTime_Hour.PreviewTextInput += Comm_PreviewTextInput;
        }

        /// <summary>
        /// Returning e.Handled = true blocks the typed character. The year boxes have no range
        /// check, so any digits pass there. Setting Text from code does not raise this event, so
        /// values written by ReadLogTimeRange and SetLogTimeRange skip these checks.
        /// </summary>
        private void Comm_PreviewTextInput(Object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            TextBox? tb = null;
            if (sender != null)
            {
                tb = sender as TextBox;
            }
            if (tb == null)
            {
                return;
            }

            bool _handle = false;
            string _dst = "";

            // Any non-digit character in the input blocks it at once.
            _handle = new System.Text.RegularExpressions.Regex("[^0-9]+").IsMatch(e.Text);

            if (!_handle)
            {
                // With two or more characters already present, only the new character is checked.
                // Otherwise the current text plus the new character is checked; for example, "1"
                // then "5" in a month box checks 15.
                if (tb.Text.Length >= 2)
                {
                    _dst = e.Text;
                }
                else
                {
                    _dst = tb.Text + e.Text;
                }
                if (!int.TryParse(_dst, out int _tmp))
                {
                    _handle = true;
                }
                else
                {
                    if (tb == EndTime_Month || tb == StartTime_Month)
                    {
                        // Months must be 1–12; hours must be 0–23.
                        _handle = 0 >= _tmp || _tmp > 12;
                    }
                    else if (tb == EndTime_Hour || tb == StartTime_Hour)
                    {
                        _handle = 0 > _tmp || _tmp >= 24;
                    }
                    else if (tb == StartTime_Day)
                    {
                        // The day is checked against the year and month as they stand now.
                        // Changing the month later does not recheck a day already entered.
                        _handle = CheckDay(StartTime_Year.Text, StartTime_Month.Text, _tmp);
                    }
                    else if (tb == EndTime_Day)
                    {
                        _handle = CheckDay(EndTime_Year.Text, EndTime_Month.Text, _tmp);
                    }

                    // An out-of-range value clears the box, and the flag is reset so the typed
                    // character is still inserted. Typing "5" after "1" in a month box therefore
                    // leaves "5".
                    if (_handle)
                    {
                        tb.Text = string.Empty;
                        _handle = false;
                    }
                }
            }
            e.Handled = _handle;
        }

        /// <summary>
        /// Returns true when the day is invalid. It also returns true if the month is unparsable or
        /// 0, or if the month is 2 and the year is unparsable. Months other than 2 and the 31-day
        /// months, including values above 12, allow 30 days.
        /// </summary>
        private bool CheckDay(string _year, string _month, int _day)
        {
            bool res = true;

            if (int.TryParse(_month, out int _m))
            {
                if (_m != 0)
                {
                    if (_m == 2)
                    {
                        if (int.TryParse(_year, out int _y))
                        {
                            // Gregorian leap-year rule: 2024 and 2000 allow 29 February, while
                            // 1900 and 2023 allow only 28.
                            if (_y % 4 == 0 && _y % 100 != 0 || _y % 400 == 0)
                            {
                                res = !(0 < _day && _day <= 29);
                            }
                            else
                            {
                                res = !(0 < _day && _day <= 28);
                            }
                        }
                    }
                    else if (_m == 1 || _m == 3 || _m == 5 || _m == 7 || _m == 8 || _m == 10 || _m == 12)
                    {
                        res = !(0 < _day && _day <= 31);
                    }
                    else
                    {
                        res = !(0 < _day && _day <= 30);
                    }
                }
            }

            return res;
        }

        public delegate void settingOk(DateTime[] _times);
        public event settingOk? SettingOkEvent;

        /// <summary>
        /// Only navigates back; it does not apply the boxes' values, which TimeSettingButton does.
        /// </summary>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            if (GotoPageEvent != null)
            {
                GotoPageEvent(PageSwitchModel.PageType.MainPage);
            }
        }

        private void TimeSettingButton_Click(object sender, RoutedEventArgs e)
        {
            // Rejects a range if any of the eight boxes is empty. Nothing happens past this point
            // unless SettingOkEvent has a subscriber.
            if (StartTime_Year.Text == "" || StartTime_Year.Text == string.Empty ||
                StartTime_Month.Text == "" || StartTime_Month.Text == string.Empty ||
                StartTime_Day.Text == "" || StartTime_Day.Text == string.Empty ||
                StartTime_Hour.Text == "" || StartTime_Hour.Text == string.Empty ||
                EndTime_Year.Text == "" || EndTime_Year.Text == string.Empty ||
                EndTime_Month.Text == "" || EndTime_Month.Text == string.Empty ||
                EndTime_Day.Text == "" || EndTime_Day.Text == string.Empty ||
                EndTime_Hour.Text == "" || EndTime_Hour.Text == string.Empty)
            {
                MessageBox.Show("時刻を正しく設定できていません。", "時刻設定");
                return;
            }

            if (SettingOkEvent != null)
            {
                DateTime[] _time = new DateTime[2];
                try
                {
                    // The start is taken at minute 0 and the end at 59:59, so each hour box covers
                    // its whole hour; hour 5 to hour 5 on one day gives 05:00:00 to 05:59:59.
                    _time[0] = new DateTime(Convert.ToInt32(StartTime_Year.Text), Convert.ToInt32(StartTime_Month.Text), Convert.ToInt32(StartTime_Day.Text),
                            Convert.ToInt32(StartTime_Hour.Text), 0, 0);

                    _time[1] = new DateTime(Convert.ToInt32(EndTime_Year.Text), Convert.ToInt32(EndTime_Month.Text), Convert.ToInt32(EndTime_Day.Text),
                        Convert.ToInt32(EndTime_Hour.Text), 59, 59);

                    //ログ記録時刻範囲逸脱時
                    if (_time[0] > BaseTimes[1] || _time[1] < BaseTimes[0] || _time[0] > _time[1] || !GlobalSettingDataModel.IsDeviceOn)
                    {
                        MessageBox.Show("時刻を正しく設定できていません。", "時刻設定");
                    }
                    else if (_time[0] < _time[1])
                    {
                        SettingOkEvent(_time);
                        MessageBox.Show("時刻設定を更新しました。", "時刻設定");
                    }
                }
                catch (Exception)
                {
                    // Reached when the numbers do not form a valid DateTime, such as 31 in a month
                    // that was changed to April after the day was typed.
                    MessageBox.Show("温度ログデータの時刻を取得できませんでした。", "時刻設定");
                }

            }
        }
        /// <summary>
        /// デバイス名をバインドする
        /// </summary>
        /// <param name="_devinfo"></param>
        public void BindingDevName(DevInfoModel _devinfo)
        {
            DeviceNameTextBox.DataContext = _devinfo;
        }

        /// <summary>
        /// デバイス名を設定する
        /// </summary>
        /// <param name="_name"></param>
        public void SetDevName(string _name)
        {
            DeviceNameTextBox.Text = _name;
        }

        /// <summary>
        /// ログデータを読み込んで時刻範囲を取得する
        /// </summary>
        /// <param name="_path"></param>
        public void ReadLogTimeRange(string _path)
        {
            // The log at _path is loaded, and its start and end fill the boxes without passing
            // through the input filter.
            LogDataViewModel _logdata = new(_path);
            StartTime_Year.Text = _logdata.StartTime.Year.ToString();
            StartTime_Month.Text = _logdata.StartTime.Month.ToString();
            StartTime_Day.Text = _logdata.StartTime.Day.ToString();
            StartTime_Hour.Text = _logdata.StartTime.Hour.ToString();

            EndTime_Year.Text = _logdata.EndTime.Year.ToString();
            EndTime_Month.Text = _logdata.EndTime.Month.ToString();
            EndTime_Day.Text = _logdata.EndTime.Day.ToString();
            EndTime_Hour.Text = _logdata.EndTime.Hour.ToString();

            DateTime[] _times = new DateTime[2];
            _times[0] = _logdata.StartTime;
            _times[1] = _logdata.EndTime;

            // Subscribers receive the log's full range before it becomes the allowed range in
            // BaseTimes.
            if (SettingOkEvent != null)
            {
                SettingOkEvent(_times);
            }

            SetBaseTimeRange(_times);
        }

        /// <summary>
        /// 時刻設定範囲を設定する
        /// </summary>
        /// <param name="_times"></param>
        public void SetBaseTimeRange(DateTime[] _times)
        {
            // Arrays shorter than two are ignored. Elements are copied by value, so later writes
            // to the caller's array do not change BaseTimes.
            if (_times.Length > 1)
            {
                BaseTimes[0] = _times[0];
                BaseTimes[1] = _times[1];
            }
        }

        /// <summary>
        /// 記録時間範囲に設定する
        /// </summary>
        /// <param name="_times"></param>
        public void SetLogTimeRange(DateTime[] _times)
        {
            // Copied into a new array, so the SettingOkEvent handler gets an array separate from
            // the caller's. _times must have at least two elements, because indexes 0 and 1 are
            // read directly.
            DateTime[] _start = new DateTime[2];
            _start[1] = _times[1];
            _start[0] = _times[0];

            StartTime_Year.Text = _start[0].Year.ToString();
            StartTime_Month.Text = _start[0].Month.ToString();
            StartTime_Day.Text = _start[0].Day.ToString();
            StartTime_Hour.Text = _start[0].Hour.ToString();

            EndTime_Year.Text = _times[1].Year.ToString();
            EndTime_Month.Text = _times[1].Month.ToString();
            EndTime_Day.Text = _times[1].Day.ToString();
            EndTime_Hour.Text = _times[1].Hour.ToString();

            if (SettingOkEvent != null)
            {
                SettingOkEvent(_start);
            }

            SetBaseTimeRange(_times);
        }
    }
}
