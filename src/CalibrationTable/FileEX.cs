/*
 * Opens a Windows file dialog with the given title, folder and filter and a default extension of
 * .log; on confirmation it shows the chosen path in a message box, and it returns an empty string
 * either way.
 */
using System.Windows;

namespace LogReader.CalibrationTable
{
    internal static class FileEX
    {
        internal static string GetOpenFileName(string _title, string _dir, string _allowformat)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.Title = _title;
            dlg.InitialDirectory = _dir;
            dlg.FileName = string.Empty;
            dlg.Filter = _allowformat;
            dlg.DefaultExt = ".log";
            dlg.RestoreDirectory = true;

            bool? res = dlg.ShowDialog();
            if (res == true)
                MessageBox.Show(dlg.FileName + "", "テスト");
            return string.Empty;
        }
    }
}
