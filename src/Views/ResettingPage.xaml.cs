/*
 * Code-behind for the factory-reset confirmation page. Cancel raises GotoPageEvent to return to
 * the main page. Confirm raises resetEvent and then shows a status text. resettingToJson finds the
 * device file, sets FactoryReset and writes the file back. It then reports the outcome in a
 * message box.
 */
using LogReader.Models;
using LogReader.ViewModels;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;


namespace LogReader.Views
{
    /// <summary>
    /// ResettingPage.xaml の相互作用ロジック
    /// </summary>
    public partial class ResettingPage : Page
    {
        public delegate void gotoPage(PageSwitchModel.PageType _pageindex);
        public event gotoPage GotoPageEvent;
        public delegate void action();
        public event action resetEvent;
        public ResettingPage()
        {
            InitializeComponent();
            ConfirmButton.Click += ConfirmButton_Click;
            CancelButton.Click += CancelButton_Click;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            //「戻る」ボタンを押した時の動作
            GotoPageEvent?.Invoke(PageSwitchModel.PageType.MainPage);
        }

        
        /// <summary>
        /// Shows one of three messages: reset written, write failed, or device not found. Info is
        /// the shared global object, so FactoryReset also stays set in memory for every other user
        /// of it.
        /// </summary>
        void resettingToJson()
        {
            DevInfoViewModel   _devinfoviewmodel = new DevInfoViewModel("texconfig.json");
            if (_devinfoviewmodel.FindUSBDevice())
            {
                _devinfoviewmodel.Info.FactoryReset = true;
                if (_devinfoviewmodel.UpdateDeviceInfo())
                {
                    MessageBox.Show("出荷状態への初期化が完了しました。\nEVRAVAN-ONEを再起動します。", "設定初期化");
                }
                else
                {
                    MessageBox.Show("出荷設定への初期化に失敗しました。", "設定初期化");
                }
            }
            else
            {
                MessageBox.Show("EVRAVAN-ONEが接続されていません。", "設定初期化");
            }

        }
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Subscribed handlers run before the label changes, because the event is invoked
            // synchronously.
            resetEvent?.Invoke();
            StateLabel.Content = "初期化します。";
        }


        public void BindingDevName(DevInfoModel _devinfo)
        {
            // Assigns the model as DataContext, so the text box's bindings read from this model.
            DeviceNameTextBox.DataContext = _devinfo;
        }
        public void SetDevName(string _name)
        {
            // Clears any earlier status, such as the confirm message, while setting the name text
            // directly.
            StateLabel.Content = "";
            DeviceNameTextBox.Text = _name;
        }
    }
    

}
