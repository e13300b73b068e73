/*
 * Confirmation page for deleting the device's stored log records. Confirm raises DeleteRecordEvent
 * for the host to carry out the deletion, and Cancel navigates back to the main page. LogPath
 * stores a derived log folder path, and the device name is shown by binding or direct text.
 */
using LogReader.Models;
using System.Windows.Controls;

namespace LogReader.Views
{
    /// <summary>
    /// RecordDeletePage.xaml の相互作用ロジック
    /// </summary>
    public partial class RecordDeletePage : Page
    {
        public delegate void gotoPage(PageSwitchModel.PageType _pageindex);
        public event gotoPage? GotoPageEvent;

        public delegate void action();
        public event action? DeleteRecordEvent;

        /// <summary>
        /// Write-only: the setter appends "Log\" with no separator added. For example, C:\data\
        /// becomes C:\data\Log\, but a value without a trailing backslash runs the two segments
        /// together.
        /// </summary>
        public string LogPath
        {
            set
            {
                LogPathInside = value + "Log" + "\\";
            }
        }
        string LogPathInside = string.Empty;


        public RecordDeletePage()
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
        /// Only raises the event; the deletion and any page change are handled by the subscriber.
        /// </summary>
        private void ConfirmButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DeleteRecordEvent?.Invoke();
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
