/*
 * Confirmation page for resetting the connected device's password. Confirm raises resPasswordEvent
 * so the host can run the reset, and Cancel navigates back to the main page. The page also has a
 * helper that performs the reset itself through a DevInfoViewModel built on texconfig.json.
 */
using LogReader.Models;
using LogReader.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace LogReader.Views
{
    /// <summary>
    /// PasswordResettingPage.xaml の相互作用ロジック
    /// </summary>
    public partial class PasswordResettingPage : Page
    {
        public delegate void gotoPage(PageSwitchModel.PageType _pageindex);
        public event gotoPage? GotoPageEvent;

        public delegate void action();
        /// <summary>
        /// Carries no data; the subscriber is responsible for the reset and for any later
        /// navigation.
        /// </summary>
        public event action? resPasswordEvent;

        public PasswordResettingPage()
        {
            InitializeComponent();

            ConfirmButton.Click += ConfirmButton_Click;
            CancelButton.Click += CancelButton_Click;
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            GotoPageEvent?.Invoke(PageSwitchModel.PageType.MainPage);
        }

        /// <summary>
        /// The PasswordReset flag is set only after a USB device is found and is then written back
        /// with UpdateDeviceInfo. There are three outcomes, each with its own message box: success,
        /// failed write, or no device.
        /// </summary>
        private void resettingToJson()
        {
            DevInfoViewModel devinfo = new("texconfig.json");
            if (devinfo.FindUSBDevice())
            {
                devinfo.Info.PasswordReset = true;
                if (devinfo.UpdateDeviceInfo())
                {
                    MessageBox.Show("パスワードを初期化しました。", "Password Reset");
                }
                else
                {
                    MessageBox.Show("パスワードの初期化に失敗しました。", "Password Reset");
                }
            }
            else
            {
                MessageBox.Show("EVRAVAN-ONEが接続されていません。", "Password Reset");
            }


        }

        /// <summary>
        /// Does not navigate by itself; returning to the main page is up to the resPasswordEvent
        /// subscriber.
        /// </summary>
        private void ConfirmButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            resPasswordEvent?.Invoke();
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
    }
}
