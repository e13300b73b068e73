/*
 * Works out the time span covered by the files in a "Log" subfolder of a given path. The
 * constructor runs findLogFile once, and the results are only available through the properties. A
 * failed step leaves the remaining values at their defaults: DateTime.MinValue and empty names.
 * The start time comes from the first file's creation time, and the end time is decoded by
 * LogDataModel from the last record of the last file.
 */
using LogReader.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LogReader.ViewModels
{
    internal class LogDataViewModel
    {
        private DateTime StartTimeInside;
        private DateTime EndTimeInside;
        public DateTime StartTime
        {
            get { return StartTimeInside; }
            set { StartTimeInside = value; }
        }
        public DateTime EndTime
        {
            get { return EndTimeInside; }
            set { EndTimeInside = value; }
        }
        public string FirstLogFileName 
        {
            get { return FirstLogFileNameInside; } 
            set { FirstLogFileNameInside = value; }
        }
        public string LastLogFileName
        {
            get { return LastLogFileNameInside; }
            set { LastLogFileNameInside = value; }
        }
        private string FirstLogFileNameInside = string.Empty;
        private string LastLogFileNameInside = string.Empty;
        //Log検索してファイルパスの先頭、最終取得と先頭、最終時刻取得
        public LogDataViewModel(string _path)
        {
            //先頭時刻、最終時刻、先頭ファイル、最終ファイルの取得
            findLogFile(_path + "Log\\");
        }
        /// <summary>
        /// Early returns leave any fields set so far, so the first and last file names can be
        /// filled in even when it returns false.
        /// </summary>
        private bool findLogFile(string _path)
        {
            bool _res = false;
            List<string> _LogFilePaths = new List<string>();
            FileStream ? fs = null;
            BinaryReader ? br = null;
            try
            {
                //パスにフォルダが存在するか判定
                DirectoryInfo _direcInfo = new DirectoryInfo(_path);
                if(!_direcInfo.Exists) { return false; }

                //パスフォルダ内からログファイルパスを取得
                _LogFilePaths = Directory.GetFiles(_path).ToList();
                if (_LogFilePaths.Count == 0) { return false; }

                //フォルダ内ファイルパスを時系列にソート
                _LogFilePaths.Sort();
                FirstLogFileNameInside = _LogFilePaths.First<string>();
                LastLogFileNameInside = _LogFilePaths.Last<string>();

                //先頭ログファイルから先頭時刻を取得
                FileInfo _fileinfo = new FileInfo(FirstLogFileNameInside);
                if (!_fileinfo.Exists) { return false; }
                // CreationTime is the file system's local time, not a time read from the log data.
                StartTimeInside = _fileinfo.CreationTime;

                //最終ログファイルから最終時刻を取得
                _fileinfo = new FileInfo(LastLogFileNameInside);
                if(!_fileinfo.Exists) { return false;}
                fs = new FileStream(LastLogFileNameInside,FileMode.Open,FileAccess.Read);
                br = new BinaryReader(fs);

                byte[] _stock = new byte[LogDataModel.DataFormatSize];

                //ファイルの最後にシーク移動
                br.BaseStream.Seek(-LogDataModel.DataOccupancySize, SeekOrigin.End);

                //１データ分取得
                br.Read(_stock, 0, LogDataModel.DataFormatSize);

                //最終時刻格納クラス作成
                LogDataModel _logdata = new LogDataModel(_stock,0);
                EndTimeInside = _logdata.FormatTime;

                // Reached only after every step has succeeded.
                _res = true;
            }
            catch (Exception ex) { }
            finally
            {
                br?.Dispose();
                fs?.Dispose();
            }
            return _res;
        }

    }
}
