/*
 * Exports device log records to a CSV file by collecting the same time range in several attempts
 * and then keeping one result. Create picks the final path and prepares one working file per
 * attempt in a cache folder beside the executable. For each attempt, StartAttempt opens the file
 * with a header, Add parses raw record bytes into an in-memory row list, and Close rewrites that
 * attempt's file from the sorted rows. AdvanceToNextAttempt moves on until ExportAttemptCount is
 * reached, and FinalizeExport hashes the attempt files, picks one and copies it to the chosen
 * path. Every step reads and writes shared session fields, so the calls must follow that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using static LogReader.Models.GlobalSettingDataModel;

namespace LogReader.ViewModels
{
    internal class SaveToCSVViewModel
    {
        /// <summary>
        /// Subfolder of the executable's directory that holds the attempt files, their archived
        /// copies and the comparison log.
        /// </summary>
        private const string CacheFolderName = "cache";
        private const string TempFileBaseName = "Temporary files";
        private const string ComparisonLogBaseName = "ComparisonLog";
        /// <summary>
        /// Number of times the range is exported before the files are compared; Create makes one
        /// working file and one diagnostics entry per attempt, and DecidePreferredSnapshot has a
        /// separate rule for exactly two attempts.
        /// </summary>
        public static readonly int ExportAttemptCount = 2;
        /// <summary>
        /// A last row lying more than this far after the row before it can be replaced by a new,
        /// earlier-timed record; see IsReplaceableForwardOutlier.
        /// </summary>
        private static readonly TimeSpan ForwardOutlierMinimumJump = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Outcome of FinalizeExport: SavedMatched when every attempt file had the same hash,
        /// SavedMismatched when one was chosen from differing files, UnresolvedMismatch when none
        /// could be chosen and no final CSV was copied, Failed when no session existed or an
        /// exception occurred.
        /// </summary>
        internal enum FinalizeState
        {
            SavedMatched,
            SavedMismatched,
            UnresolvedMismatch,
            Failed
        }

        internal sealed class ExportFinalizeResult
        {
            public FinalizeState State { get; init; }
            public bool IsSuccess => State == FinalizeState.SavedMatched || State == FinalizeState.SavedMismatched;
            public string Message { get; init; } = string.Empty;
            public string ComparisonLogPath { get; init; } = string.Empty;
            public string SelectedSourcePath { get; init; } = string.Empty;
        }

        /// <summary>
        /// Facts about one attempt file used for comparison: its 1-based attempt number, cache
        /// path, data row count and content hash; ArchivedPath is filled in only after
        /// ArchiveSnapshots renames the file.
        /// </summary>
        private sealed class AttemptSnapshot
        {
            public int AttemptNumber { get; init; }
            public string WorkingPath { get; init; } = string.Empty;
            public string ArchivedPath { get; set; } = string.Empty;
            public int DataRowCount { get; init; }
            public string Sha256 { get; init; } = string.Empty;
        }

        /// <summary>
        /// Result of DecidePreferredSnapshot; SelectedSnapshot stays null when no file could be
        /// chosen, and AllMatched is set only when every snapshot hash is equal.
        /// </summary>
        private sealed class ComparisonDecision
        {
            public AttemptSnapshot? SelectedSnapshot { get; init; }
            public bool AllMatched { get; init; }
            public string Reason { get; init; } = string.Empty;
        }

        /// <summary>
        /// Per-attempt counters of what Add did with each received record, one entry per attempt in
        /// AttemptDiagnosticsByAttempt.
        /// </summary>
        private sealed class AttemptDiagnostics
        {
            public int AttemptNumber { get; set; }
            public int ReceivedRecords { get; set; }
            public int FirstAccepted { get; set; }
            public int Appended { get; set; }
            public int SkippedRewindTimestamp { get; set; }
            public int DroppedForwardOutlierTimestamp { get; set; }
            public int SkippedEqualTimestamp { get; set; }
            public int SkippedInvalidTimestamp { get; set; }
            public int SkippedOutOfRangeTimestamp { get; set; }
            public int FinalOutputRows { get; set; }

            /// <summary>
            /// Called by StartAttempt so that restarting an attempt does not add to the counts from
            /// an earlier run of the same attempt.
            /// </summary>
            public void ResetCounts()
            {
                ReceivedRecords = 0;
                FirstAccepted = 0;
                Appended = 0;
                SkippedRewindTimestamp = 0;
                DroppedForwardOutlierTimestamp = 0;
                SkippedEqualTimestamp = 0;
                SkippedInvalidTimestamp = 0;
                SkippedOutOfRangeTimestamp = 0;
                FinalOutputRows = 0;
            }
        }

        #region Event
        public delegate void DataProcessingProgress(double _value);
        public delegate void Completed();

        public event DataProcessingProgress DataProcessingProgressEvent;
        public event Completed CompletedEvent;
        #endregion

        #region 公開メンバ変数
        #endregion

        #region 公開プロパティ
        public string DevPath { set { DevPathInside = value; } }
        public bool HasPreparedSession => SessionPrepared;
        /// <summary>
        /// With ExportAttemptCount at 2 this is true only while the first attempt (index 0) is
        /// current.
        /// </summary>
        public bool HasMoreAttempts => SessionPrepared && CurrentAttemptIndex + 1 < ExportAttemptCount;
        public int CurrentAttemptNumber => CurrentAttemptIndex + 1;
        public int TotalAttemptCount => ExportAttemptCount;
        #endregion

        #region 非公開メンバ変数
        /// <summary>
        /// Header values written by CreateTexCSVHead; set them before StartAttempt and Close so
        /// every attempt file carries them.
        /// </summary>
        public string MainVersion = string.Empty;
        public string TFTVersion = string.Empty;
        private readonly int MaxLogCount = 172800;
        private string DevPathInside = string.Empty;
        private string ConnectedModel = "";
        private string Version = "0.93.1(2026/10/13)";
        private DateTime[] Times;
        private string DevName;
        private string SerialNumberInside;
        private string FinalSavePath = string.Empty;
        private string CacheDirectoryPath = string.Empty;
        /// <summary>
        /// Working file paths in attempt order, filled by Create; index i belongs to attempt i + 1.
        /// </summary>
        private readonly List<string> AttemptFilePaths = new List<string>();
        /// <summary>
        /// Zero-based index into AttemptFilePaths and AttemptDiagnosticsByAttempt for the attempt
        /// being collected.
        /// </summary>
        private int CurrentAttemptIndex;
        private bool SessionPrepared;
        /// <summary>
        /// Set when Create succeeds and used in the archived file names and the comparison log
        /// name, so every file of one session shares the same stamp.
        /// </summary>
        private DateTime SessionTimestamp = DateTime.MinValue;
        private StringBuilder LogDataBuf = new StringBuilder();
        /// <summary>
        /// LastLogTimeBuf follows the newest accepted row time from Add; ExcuteSave copies it into
        /// LastLogTime and CheckExcute copies LastLogTime back over it.
        /// </summary>
        private DateTime LastLogTimeBuf = DateTime.MinValue;
        private DateTime LastLogTime = DateTime.MinValue;
        /// <summary>
        /// Writer opened by StartAttempt; Close releases it, and a non-null value makes
        /// StartAttempt return early.
        /// </summary>
        private StreamWriter? LogDataSW;
        private uint WriteLogIndex;
        /// <summary>
        /// Rows accepted by Add for the current attempt, held in memory until Close writes them;
        /// StartAttempt and AdvanceToNextAttempt empty it.
        /// </summary>
        private readonly List<LogReader.Models.LogDataModel> PendingLogRows = new List<LogReader.Models.LogDataModel>();
        private readonly List<AttemptDiagnostics> AttemptDiagnosticsByAttempt = new List<AttemptDiagnostics>();
        /// <summary>
        /// Upper bound used by IsInvalidUnixTimestamp; any larger seconds value counts as invalid.
        /// </summary>
        private const uint MaxValidUnixSeconds = 4102444800;
        private const bool EnableDiagnosticComparisonLog = true;
        #endregion

        #region コンストラクタ
        /// <summary>
        /// Times holds the export range as [start, end]; with this constructor both stay
        /// DateTime.MinValue, so SetTimeRange must be called before Add or only records at that
        /// exact instant pass the range check.
        /// </summary>
        public SaveToCSVViewModel()
        {
            DevName = string.Empty;
            Times = new DateTime[2];
            SerialNumberInside = string.Empty;
        }
        public SaveToCSVViewModel(DateTime _start, DateTime _end)
        {
            DevName = string.Empty;
            SerialNumberInside = string.Empty;
            Times = new DateTime[2];
            Times[0] = _start;
            Times[1] = _end;
        }
        #endregion

        #region 非公開メソッド
        /// <summary>
        /// Builds the block written above the data: device name, a blank line, serial number, both
        /// firmware versions, this tool's version, connection mode, the export range, another blank
        /// line and the column header line; CountDataRows depends on that header line appearing
        /// exactly as GetCsvHeaderLine returns it.
        /// </summary>
        private string CreateTexCSVHead(string _devname, DateTime _starttime, DateTime _endtime, string _serialnumber, string _mainver, string _tftver)
        {
            string file = string.Empty;
            file += "Device Name," + _devname + "\r\n";
            file += "\r\n";
            file += "Serial No.," + _serialnumber + "\r\n";
            file += "Main Version," + _mainver + "\r\n";
            file += "TFT Version," + _tftver + "\r\n";
            file += "LogReader Version," + Version + "\r\n";
            file += "Connection Mode," + ConnectedModel + "\r\n";
            file += "Export Start," + _starttime.ToString("yyyy/MM/dd HH:mm:ss") + "\r\n";
            file += "Export End," + _endtime.ToString("yyyy/MM/dd HH:mm:ss") + "\r\n";
            file += "\r\n";
            file += GetCsvHeaderLine() + Environment.NewLine;
            return file;
        }

        /// <summary>
        /// Four column groups side by side (all records 10 columns, temperature 8, lid 3, battery
        /// 3) with one blank separator column between each pair; OutputCsvRecord emits rows in the
        /// same layout.
        /// </summary>
        private string GetCsvHeaderLine()
        {
            return $"{GetTotalRecordHeader()}{GetIntervalHeader()}{GetTempRecordHeader()}{GetIntervalHeader()}{GetLidRecordHeader()}{GetIntervalHeader()}{GetBatteryRecordHeader()}";
        }

        private string GetTotalRecordHeader()
        {
            return GetTempRecordHeader() + ", RealTime Lid, Battery";
        }

        private string GetTempRecordHeader()
        {
            return "No., Time, Inside Temperature, Ambient Temperature, Setting Temperature, Upper Limit Temperature,Lower Limit Temperature, Error Code";
        }

        /// <summary>
        /// Gives one blank column between groups: the header reads ", , No." while rows use ", ,"
        /// from OutputIntervalColumn, and both produce a single space-filled field.
        /// </summary>
        private string GetIntervalHeader() => ", , ";
        private string GetLidRecordHeader() => "No., Time, RealTime Lid";
        private string GetBatteryRecordHeader() => "No., Time, Battery State";

        //CSV
        private string Log2CSV(LogReader.Models.LogDataModel _log, uint _index)
        {
            string? file = string.Empty;
            // Produces a single-record line of index, time, five temperatures to one decimal,
            // error code and lid state, each followed by a comma and ending in CRLF; a null record
            // gives an empty string.
            if (_log != null)
            {
                file += _index.ToString() + ",";
                file += _log.FormatTime.ToString("yyyy/MM/dd HH:mm:ss") + ",";

                file += _log.BoxInsideTemperature.ToString("f1") + ",";
                file += _log.OutsideTemperature.ToString("f1") + ",";
                file += _log.TargetTemperature.ToString("f1") + ",";
                file += _log.UplimitTemperature.ToString("f1") + ",";
                file += _log.DownlimitTemperature.ToString("f1") + ",";
                file += _log.ErrorCode + ",";
                file += _log.LidOpen.ToString() + ",";
                file += "\r\n";
            }
            return file;
        }
        //CSV
        private string OutputCsvRecord((LogReader.Models.LogDataModel? Full, LogReader.Models.LogDataModel? Temp, LogReader.Models.LogDataModel? Lid, LogReader.Models.LogDataModel? Battery) log)
        {
            // Full always comes from the sorted row list, while Temp, Lid and Battery may be null
            // padding; their helpers read through ?. and emit empty fields, so a null lid entry
            // becomes ",," and the columns stay aligned.
            return
            $"{OutputTotalLogLine(log.Full!)}" +
            $"{OutputIntervalColumn()}" +
            $"{OutputTempLogLine(log.Temp!)}" +
            $"{OutputIntervalColumn()}" +
            $"{OutputLidLogLine(log.Lid!)}" +
            $"{OutputIntervalColumn()}" +
            $"{OutputBatteryLogLine(log.Battery!)}";
        }

        private string OutputTotalLogLine(LogReader.Models.LogDataModel src)
        {
            string? file = string.Empty;
            // The all-records group shows every row: a Full record fills the temperature columns
            // and leaves RealTime Lid and Battery empty, a Lid or Battery record fills only Time
            // and its own last column, and any other type, Temp included, yields no text.
            switch (src.RecordType)
            {
                case Models.LogRecordType.Full:
                    file += $"{OutputTempLogLine(src)},,";
                    break;
                case Models.LogRecordType.Lid:
                case Models.LogRecordType.Battery:
                    // Six empty fields stand in for the five temperatures and the error code, so
                    // the lid or battery value lands in the ninth or tenth column, as in
                    // GetTotalRecordHeader.
                    file += $",{src.FormatTime.ToString("yyyy/MM/dd HH:mm:ss")},,,,,,,{(src.RecordType == Models.LogRecordType.Lid ? (object)src.LidOpen : string.Empty)},{(src.RecordType == Models.LogRecordType.Battery ? src.BatteryState : string.Empty)}";
                    break;
                default:
                    break;
            }

            return file;
        }

        private string OutputTempLogLine(LogReader.Models.LogDataModel src)
        {
            // Every field passes through ?. and ??, so a null padding entry gives seven commas and
            // no values, matching the eight temperature header columns.
            return $"{src?.No ?? string.Empty},{src?.FormatTime.ToString("yyyy/MM/dd HH:mm:ss") ?? string.Empty},{src?.BoxInsideTemperature.ToString("f1") ?? string.Empty},{src?.OutsideTemperature.ToString("f1") ?? string.Empty},{src?.TargetTemperature.ToString("f1") ?? string.Empty},{src?.UplimitTemperature.ToString("f1") ?? string.Empty},{src?.DownlimitTemperature.ToString("f1") ?? string.Empty},{src?.ErrorCode ?? string.Empty}";
        }

        private string OutputLidLogLine(LogReader.Models.LogDataModel src)
        {
            return $"{src?.No ?? string.Empty},{src?.FormatTime.ToString("yyyy/MM/dd HH:mm:ss") ?? string.Empty},{src?.LidOpen.ToString() ?? string.Empty}";
        }

        private string OutputBatteryLogLine(LogReader.Models.LogDataModel src)
        {
            return $"{src?.No ?? string.Empty},{src?.FormatTime.ToString("yyyy/MM/dd HH:mm:ss") ?? string.Empty},{src?.BatteryState.ToString() ?? string.Empty}";
        }

        private string OutputIntervalColumn() => ", ,";
        /// <summary>
        /// Returns the path chosen in a save dialog, or an empty string when the dialog is
        /// cancelled; Create treats empty as an abort.
        /// </summary>
        private string SetSaveFileName(string _filter)
        {
            string file = string.Empty;
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = _filter;
            if (dlg.ShowDialog() == true)
                file = dlg.FileName;

            return file;
        }

        /// <summary>
        /// CSVファイルの出力名をセットする
        /// </summary>
        /// <param name="_name">CSVファイル名</param>
        public void SetDevName(string _name)
        {
            DevName = _name;
        }

        /// <summary>
        /// シリアルナンバーをセットする
        /// </summary>
        /// <param name="_sn"></param>
        public void SetSerialNumber(string _sn)
        {
            SerialNumberInside = _sn;
        }

        /// <summary>
        /// 出力する時間範囲を指定する
        /// </summary>
        /// <param name="_start"></param>
        /// <param name="_end"></param>
        public void SetTimeRange(DateTime _start, DateTime _end)
        {
            // The range is shared by every attempt; changing it between attempts makes their
            // headers and range filters differ.
            Times[0] = _start;
            Times[1] = _end;
        }

        /// <summary>
        /// USB/BLEモードを設定
        /// </summary>
        /// <param name="_model"></param>
        public void SetConnectdMode(LogReader.Models.GlobalSettingDataModel.ConnectModelType _model)
        {
            // Only USB and BLE set a label; any other value leaves the previous text, initially
            // empty, in the Connection Mode header line.
            switch (_model)
            {
                case ConnectModelType.USB_Model:
                    ConnectedModel = "USB";
                    break;
                case ConnectModelType.BLE_Model:
                    ConnectedModel = "BLE";
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// ファイルを使用中かどうかをチェック
        /// </summary>
        /// <param name="_filename"></param>
        /// <returns></returns>
        private bool IsFileInUse(string _filename)
        {
            // Starts as in use, so any exception from the open keeps that answer.
            bool bInUse = true;
            FileStream fs = null;
            try
            {
                // Exclusive write access fails if another handle holds the file;
                // FileMode.OpenOrCreate creates an empty file when the path does not exist yet.
                fs = new FileStream(_filename, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                bInUse = false;
            }
            catch (Exception)
            {
                bInUse = true;
            }
            finally
            {
                if (fs != null)
                    fs.Close();
            }

            return bInUse;
        }

        /// <summary>
        /// Best-effort delete: any I/O or permission error is swallowed, so callers continue even
        /// if the file remains.
        /// </summary>
        private void DeleteFileIfExists(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
            }
        }

        private string GetAttemptFileName(int attemptNumber)
        {
            // Attempt 1, and any number below it, maps to "Temporary files.csv"; attempt 2 maps to
            // "Temporary files_2.csv", and so on.
            return attemptNumber <= 1 ? $"{TempFileBaseName}.csv" : $"{TempFileBaseName}_{attemptNumber}.csv";
        }

        private string BuildArchivedPath(string originalPath)
        {
            // Falls back to the cache folder when the path has no directory part, then inserts the
            // session stamp before the extension, so "Temporary files_2.csv" becomes "Temporary
            // files_2_<yyyyMMdd_HHmmss>.csv".
            var directory = Path.GetDirectoryName(originalPath) ?? CacheDirectoryPath;
            var fileName = Path.GetFileNameWithoutExtension(originalPath);
            var extension = Path.GetExtension(originalPath);
            return Path.Combine(directory, $"{fileName}_{SessionTimestamp:yyyyMMdd_HHmmss}{extension}");
        }

        private AttemptDiagnostics GetCurrentAttemptDiagnostics()
        {
            // Rebuilds missing entries first because ResetSession clears the list and Add may
            // still be called afterwards; an out-of-range index falls back to attempt 1's entry
            // instead of throwing.
            while (AttemptDiagnosticsByAttempt.Count < ExportAttemptCount)
            {
                AttemptDiagnosticsByAttempt.Add(new AttemptDiagnostics { AttemptNumber = AttemptDiagnosticsByAttempt.Count + 1 });
            }

            if (CurrentAttemptIndex < 0 || CurrentAttemptIndex >= AttemptDiagnosticsByAttempt.Count)
            {
                return AttemptDiagnosticsByAttempt[0];
            }

            return AttemptDiagnosticsByAttempt[CurrentAttemptIndex];
        }

        /// <summary>
        /// Looks up counters by 1-based attempt number and returns null for zero, negative numbers
        /// or numbers beyond the list.
        /// </summary>
        private AttemptDiagnostics? GetDiagnosticsByAttemptNumber(int attemptNumber)
        {
            if (attemptNumber <= 0)
            {
                return null;
            }

            var index = attemptNumber - 1;
            if (index < 0 || index >= AttemptDiagnosticsByAttempt.Count)
            {
                return null;
            }

            return AttemptDiagnosticsByAttempt[index];
        }

        private static bool IsInvalidUnixTimestamp(byte[] data, int offset)
        {
            // A buffer too short to hold a full record at offset is treated as invalid rather than
            // read past its end.
            if (data == null || offset < 0 || offset + Models.LogDataModel.DataFormatSize > data.Length)
            {
                return true;
            }

            // Reads four bytes as a little-endian unsigned seconds value; for example, bytes 10 00
            // 00 00 give 16.
            var unixTime = (uint)(data[offset] | ((data[offset + 1] << 8) & 0xFF00) | ((data[offset + 2] << 16) & 0xFF0000) | ((data[offset + 3] << 24) & 0xFF000000));
            return unixTime > MaxValidUnixSeconds;
        }

        private bool IsTimestampWithinExportRange(DateTime timestamp)
        {
            // Inclusive at both ends of the range set by the constructor or SetTimeRange.
            return timestamp >= Times[0] && timestamp <= Times[1];
        }

        /// <summary>
        /// Decides whether the current last row is a jump ahead in time that an earlier-timed
        /// candidate should replace, measured from the row before it, or from the export start when
        /// only one row exists. Example: previous 10:00, last 10:20, candidate 10:01 gives true
        /// because the candidate is after 10:00 and the 20-minute jump exceeds 5 minutes; with the
        /// last row at 10:03 the jump is only 3 minutes, so the result is false.
        /// </summary>
        private bool IsReplaceableForwardOutlier(int lastIndex, Models.LogDataModel candidate)
        {
            var previousTimestamp = lastIndex > 0 ? PendingLogRows[lastIndex - 1].FormatTime : Times[0];
            var lastTimestamp = PendingLogRows[lastIndex].FormatTime;
            return candidate.FormatTime > previousTimestamp
                && lastTimestamp > previousTimestamp
                && lastTimestamp - previousTimestamp > ForwardOutlierMinimumJump;
        }

        /// <summary>
        /// LastOrDefault returns only Full rows, so this is true exactly when rows holds no Full
        /// record yet and current is Full; Add then appends current whatever its timestamp.
        /// </summary>
        internal static bool IsReplaceCandidate(IReadOnlyList<Models.LogDataModel> rows, Models.LogDataModel current)
        {
            var lastFullLog = rows.LastOrDefault(x => x.RecordType == Models.LogRecordType.Full);
            return (lastFullLog == null || lastFullLog.RecordType != Models.LogRecordType.Full) && current.RecordType == Models.LogRecordType.Full;
        }

        /// <summary>
        /// Hashes the whole file and returns the digest as 64 uppercase hex characters; identical
        /// files give identical strings.
        /// </summary>
        private string ComputeSha256(string filePath)
        {
            using var sha256 = SHA256.Create();
            using var stream = File.OpenRead(filePath);
            var hash = sha256.ComputeHash(stream);
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// Skips everything up to and including the first line whose trimmed text equals the column
        /// header line, then counts each non-blank line after it; a file without that header gives
        /// 0.
        /// </summary>
        private int CountDataRows(string filePath)
        {
            var headerFound = false;
            var dataRowCount = 0;
            foreach (var line in File.ReadLines(filePath))
            {
                if (!headerFound)
                {
                    if (string.Equals(line.Trim(), GetCsvHeaderLine(), StringComparison.Ordinal))
                    {
                        headerFound = true;
                    }

                    continue;
                }

                if (!string.IsNullOrWhiteSpace(line))
                {
                    dataRowCount++;
                }
            }

            return dataRowCount;
        }

        private List<AttemptSnapshot> CaptureAttemptSnapshots()
        {
            var snapshots = new List<AttemptSnapshot>();
            // Attempt files that do not exist are skipped, but AttemptNumber keeps the file's
            // position, so a lone second file is still attempt 2.
            for (var i = 0; i < AttemptFilePaths.Count; i++)
            {
                var path = AttemptFilePaths[i];
                if (!File.Exists(path))
                {
                    continue;
                }

                snapshots.Add(new AttemptSnapshot
                {
                    AttemptNumber = i + 1,
                    WorkingPath = path,
                    DataRowCount = CountDataRows(path),
                    Sha256 = ComputeSha256(path)
                });
            }

            return snapshots;
        }

        /// <summary>
        /// Chooses which attempt file to save: no files gives no selection, a single file is
        /// selected as is, and equal hashes set AllMatched and pick the first; otherwise the rules
        /// below depend on ExportAttemptCount.
        /// </summary>
        private ComparisonDecision DecidePreferredSnapshot(List<AttemptSnapshot> snapshots)
        {
            if (snapshots.Count == 0)
            {
                return new ComparisonDecision { Reason = "一時ファイルが見つかりませんでした。" };
            }

            if (snapshots.Count == 1)
            {
                return new ComparisonDecision
                {
                    SelectedSnapshot = snapshots[0],
                    Reason = "利用可能な一時ファイルが1件のみのため、1回目の取得データを出力しました。"
                };
            }

            if (snapshots.Select(snapshot => snapshot.Sha256).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1)
            {
                return new ComparisonDecision
                {
                    AllMatched = true,
                    SelectedSnapshot = snapshots[0],
                    Reason = "一時ファイルに保存した温度ログデータが一致しました。"
                };
            }

            // When two attempts differ, the one with more data rows wins, so 100 rows against 102
            // selects the 102-row file; equal counts fall back to the lower attempt number.
            if (ExportAttemptCount == 2)
            {
                var maxRowCount = snapshots.Max(snapshot => snapshot.DataRowCount);
                var richestSnapshots = snapshots.Where(snapshot => snapshot.DataRowCount == maxRowCount).OrderBy(snapshot => snapshot.AttemptNumber).ToList();
                if (richestSnapshots.Count == 1)
                {
                    return new ComparisonDecision
                    {
                        SelectedSnapshot = richestSnapshots[0],
                        Reason = "一時ファイルに保存した温度ログデータが一致しないため、データ数が多い方を出力しました。"
                    };
                }

                return new ComparisonDecision
                {
                    SelectedSnapshot = snapshots.OrderBy(snapshot => snapshot.AttemptNumber).First(),
                    Reason = "一時ファイルに保存した温度ログデータが同数不一致のため、1回目の取得データを出力しました。"
                };
            }

            // For other attempt counts, files are grouped by identical hash, largest group first,
            // with ties ordered by each group's earliest attempt.
            var groups = snapshots
                .GroupBy(snapshot => snapshot.Sha256, StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Min(snapshot => snapshot.AttemptNumber))
                .ToList();

            if (groups.Count == 1)
            {
                var consistent = groups[0].OrderBy(snapshot => snapshot.AttemptNumber).First();
                return new ComparisonDecision
                {
                    SelectedSnapshot = consistent,
                    Reason = "複数回取得のCSV内容が一致したため採用しました。"
                };
            }

            // A group strictly larger than the next one wins, and its earliest attempt is used;
            // hashes A, A, B select attempt 1, the earliest of the A group.
            var majorityCount = groups[0].Count();
            if (groups.Count == 1 || (groups.Count > 1 && groups[1].Count() < majorityCount))
            {
                var majority = groups[0].OrderBy(snapshot => snapshot.AttemptNumber).First();
                return new ComparisonDecision
                {
                    SelectedSnapshot = majority,
                    Reason = "同一内容の多数決で採用しました。"
                };
            }

            // When every file differs from every other, the row-count rule from the two-attempt
            // case applies.
            if (groups.All(group => group.Count() == 1))
            {
                var maxRowCount = snapshots.Max(snapshot => snapshot.DataRowCount);
                var richestSnapshots = snapshots.Where(snapshot => snapshot.DataRowCount == maxRowCount).OrderBy(snapshot => snapshot.AttemptNumber).ToList();
                if (richestSnapshots.Count == 1)
                {
                    return new ComparisonDecision
                    {
                        SelectedSnapshot = richestSnapshots[0],
                        Reason = "一時ファイルに保存した温度ログデータが一致しないため、データ数が多い方を出力しました。"
                    };
                }

                return new ComparisonDecision
                {
                    SelectedSnapshot = snapshots.OrderBy(snapshot => snapshot.AttemptNumber).First(),
                    Reason = "一時ファイルに保存した温度ログデータが同数不一致のため、1回目の取得データを出力しました。"
                };
            }

            // The remaining case is a tie between groups of two or more, such as A, A, B, B, which
            // leaves SelectedSnapshot null.
            return new ComparisonDecision
            {
                Reason = "同数不一致のため採用対象を決定できませんでした。"
            };
        }

        /// <summary>
        /// Renames each working file to its stamped archive name, replacing any archive of that
        /// name, and records the new path on the same snapshot objects, which are then returned.
        /// </summary>
        private List<AttemptSnapshot> ArchiveSnapshots(List<AttemptSnapshot> snapshots)
        {
            foreach (var snapshot in snapshots)
            {
                var archivedPath = BuildArchivedPath(snapshot.WorkingPath);
                if (File.Exists(archivedPath))
                {
                    File.Delete(archivedPath);
                }

                File.Move(snapshot.WorkingPath, archivedPath);
                snapshot.ArchivedPath = archivedPath;
            }

            return snapshots;
        }

        private string WriteComparisonLog(List<AttemptSnapshot> snapshots, ComparisonDecision decision)
        {
            // Writes the tool name, the current time, the attempt count, the final path and the
            // export range; the name uses the session stamp, so the second call in FinalizeExport
            // overwrites the first log of the same session.
            var logPath = Path.Combine(CacheDirectoryPath, $"{ComparisonLogBaseName}_{SessionTimestamp:yyyyMMdd_HHmmss}.txt");
            using var writer = new StreamWriter(logPath, false, Encoding.UTF8);
            writer.WriteLine("TEXY-ONE LogReader CSV Comparison Log");
            writer.WriteLine("Comparison Time," + DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss"));
            writer.WriteLine("Requested Attempts," + ExportAttemptCount);
            writer.WriteLine("Final Save Path," + FinalSavePath);
            writer.WriteLine("Export Start," + Times[0].ToString("yyyy/MM/dd HH:mm:ss"));
            writer.WriteLine("Export End," + Times[1].ToString("yyyy/MM/dd HH:mm:ss"));
            return logPath;
        }

        private void DeleteWorkingAttemptFiles()
        {
            foreach (var path in AttemptFilePaths)
            {
                DeleteFileIfExists(path);
            }
        }

        /// <summary>
        /// Returns the object to its pre-Create state; Close runs first so the writer is released
        /// before the working files are deleted.
        /// </summary>
        public void ResetSession()
        {
            Close();
            DeleteWorkingAttemptFiles();
            AttemptFilePaths.Clear();
            FinalSavePath = string.Empty;
            CacheDirectoryPath = string.Empty;
            CurrentAttemptIndex = 0;
            SessionPrepared = false;
            SessionTimestamp = DateTime.MinValue;
            LogDataBuf.Clear();
            LastLogTime = DateTime.MinValue;
            LastLogTimeBuf = DateTime.MinValue;
            WriteLogIndex = 0;
            AttemptDiagnosticsByAttempt.Clear();
        }
        #endregion

        #region 公開メソッド
        /// <summary>
        /// CSVファイルを作成
        /// </summary>
        public bool Create()
        {
            string _path = SetSaveFileName(@"File (*.csv) | *.csv");
            if (_path == string.Empty)
                return false;
            // Checked before any session state changes, so a locked target leaves the previous
            // session as it was.
            if (IsFileInUse(_path) == true)
            {
                System.Windows.MessageBox.Show("CSVファイルを閉じるか、他のファイルを選択してください。", "TEXY-ONE LogReader");
                return false;
            }

            try
            {
                // Any writer still open from an earlier session is closed before the paths it
                // depends on are replaced.
                Close();
                FinalSavePath = _path;
                // The cache folder sits beside the executable; CreateDirectory creates it if
                // missing and does nothing when it exists.
                var executableDirectory = AppDomain.CurrentDomain.BaseDirectory;
                CacheDirectoryPath = Path.Combine(executableDirectory, CacheFolderName);
                Directory.CreateDirectory(CacheDirectoryPath);
                AttemptFilePaths.Clear();
                for (var i = 1; i <= ExportAttemptCount; i++)
                {
                    AttemptFilePaths.Add(Path.Combine(CacheDirectoryPath, GetAttemptFileName(i)));
                }

                // Removes leftovers from an earlier run with the same names so
                // CaptureAttemptSnapshots cannot pick up stale files.
                DeleteWorkingAttemptFiles();
                CurrentAttemptIndex = 0;
                SessionPrepared = true;
                SessionTimestamp = DateTime.Now;
                LogDataBuf.Clear();
                LastLogTime = DateTime.MinValue;
                LastLogTimeBuf = DateTime.MinValue;
                WriteLogIndex = 0;
                AttemptDiagnosticsByAttempt.Clear();
                for (var i = 0; i < ExportAttemptCount; i++)
                {
                    AttemptDiagnosticsByAttempt.Add(new AttemptDiagnostics { AttemptNumber = i + 1 });
                }
            }
            catch (Exception)
            {
                // Any failure rolls the whole session back through ResetSession, so
                // HasPreparedSession is false afterwards.
                System.Windows.MessageBox.Show("CSVファイルの作成に失敗しました。", "TEXY-ONE LogReader");
                ResetSession();
                return false;
            }

            return true;
        }

        public bool StartAttempt()
        {
            // Fails without a prepared session or a valid attempt index; an open writer means the
            // attempt is already started, so a second call returns true without resetting
            // anything.
            if (!SessionPrepared || CurrentAttemptIndex < 0 || CurrentAttemptIndex >= AttemptFilePaths.Count)
            {
                return false;
            }

            if (LogDataSW != null)
            {
                return true;
            }

            var path = AttemptFilePaths[CurrentAttemptIndex];

            try
            {
                DeleteFileIfExists(path);
                // The last-time marker starts 100 ms before the export start, so 10:00:00 gives
                // 09:59:59.900.
                LastLogTime = Times[0].Subtract(new TimeSpan(0, 0, 0, 0, 100));
                LastLogTimeBuf = LastLogTime;
                LogDataBuf.Clear();
                WriteLogIndex = 0;
                PendingLogRows.Clear();
                // Counters and pending rows are reset here, so calling StartAttempt again after
                // Close restarts the same attempt from empty.
                GetCurrentAttemptDiagnostics().ResetCounts();

                // Only the header goes through this writer; Close later overwrites the file with
                // the header and the rows.
                LogDataSW = new StreamWriter(path, false);
                LogDataSW.Write(CreateTexCSVHead(DevName, Times[0], Times[1], SerialNumberInside, MainVersion, TFTVersion));
                LogDataSW.Flush();
                return true;
            }
            catch (Exception)
            {
                System.Windows.MessageBox.Show("CSVファイルの作成に失敗しました。", "TEXY-ONE LogReader");
                Close();
                return false;
            }
        }

        public bool AdvanceToNextAttempt()
        {
            // Close writes the current attempt's file before the index moves; after the last
            // attempt the method returns false and leaves the index and pending rows as they are.
            Close();
            if (!HasMoreAttempts)
            {
                return false;
            }

            CurrentAttemptIndex++;
            LogDataBuf.Clear();
            LastLogTime = DateTime.MinValue;
            LastLogTimeBuf = DateTime.MinValue;
            WriteLogIndex = 0;
            PendingLogRows.Clear();
            return true;
        }

        public ExportFinalizeResult FinalizeExport()
        {
            try
            {
                // Close runs first so the last attempt's file is written before it is hashed.
                Close();

                if (!SessionPrepared)
                {
                    return new ExportFinalizeResult
                    {
                        State = FinalizeState.Failed,
                        Message = "CSV出力セッションが開始されていません。"
                    };
                }

                var originalSnapshots = CaptureAttemptSnapshots();
                var firstComparison = DecidePreferredSnapshot(originalSnapshots);
                var comparisonLogPath = WriteComparisonLog(originalSnapshots, firstComparison);

                // When all attempts match, the first working file is copied over the save path and
                // the working files are deleted; nothing is archived.
                if (firstComparison.AllMatched)
                {
                    File.Copy(firstComparison.SelectedSnapshot!.WorkingPath, FinalSavePath, true);
                    DeleteWorkingAttemptFiles();
                    return new ExportFinalizeResult
                    {
                        State = FinalizeState.SavedMatched,
                        Message = "一時ファイルに保存した温度ログデータが一致しました。",
                        ComparisonLogPath = comparisonLogPath,
                        SelectedSourcePath = firstComparison.SelectedSnapshot!.WorkingPath
                    };
                }

                // On a mismatch, or with only one file, the working files are renamed into stamped
                // archives that stay in the cache folder, and the decision is repeated on the same
                // snapshot objects; counts, hashes and attempt numbers are unchanged, so it picks
                // the same file as before.
                var archivedSnapshots = ArchiveSnapshots(originalSnapshots);
                var secondComparison = DecidePreferredSnapshot(archivedSnapshots);
                comparisonLogPath = WriteComparisonLog(archivedSnapshots, secondComparison);

                // Reached when there are no attempt files at all or when groups tie; the save path
                // is left untouched.
                if (secondComparison.SelectedSnapshot == null)
                {
                    return new ExportFinalizeResult
                    {
                        State = FinalizeState.UnresolvedMismatch,
                        Message = "一時ファイルの比較で採用対象を決定できませんでした。最終CSVは作成していません。",
                        ComparisonLogPath = comparisonLogPath
                    };
                }

                // The copy is made from the archived name because the working file has been moved
                // away.
                File.Copy(secondComparison.SelectedSnapshot.ArchivedPath, FinalSavePath, true);
                DeleteWorkingAttemptFiles();
                return new ExportFinalizeResult
                {
                    State = FinalizeState.SavedMismatched,
                    Message = secondComparison.Reason,
                    ComparisonLogPath = comparisonLogPath,
                    SelectedSourcePath = secondComparison.SelectedSnapshot.ArchivedPath
                };
            }
            catch (Exception)
            {
                // Any exception from hashing, archiving or copying is reported as Failed with a
                // fixed message.
                return new ExportFinalizeResult
                {
                    State = FinalizeState.Failed,
                    Message = "一時ファイルの比較または最終保存に失敗しました。"
                };
            }
        }

        /// <summary>
        /// Parses a block of fixed-size records and returns how many were accepted, either appended
        /// or used as a replacement; nothing is written to disk here.
        /// </summary>
        public int Add(byte[] _data)
        {
            var recordsWritten = 0;
            var diagnostics = GetCurrentAttemptDiagnostics();
            var recordCount = 0;

            // Null input, or input shorter than one record, returns 0 without touching the
            // counters.
            if (_data == null || _data.Length < Models.LogDataModel.DataFormatSize)
            {
                return recordsWritten;
            }

            // Integer division drops trailing bytes, so a block two and a half records long yields
            // 2 records.
            recordCount = _data.Length / Models.LogDataModel.DataFormatSize;
            diagnostics.ReceivedRecords += recordCount;

            for (var i = 0; i < recordCount; i++)
            {
                var offset = i * Models.LogDataModel.DataFormatSize;
                var candidate = Models.LogDataModel.CreateLogData(_data, offset, Models.LogDataModel.DataFormatSize);
                // A null result from CreateLogData is counted as an invalid timestamp and skipped.
                if (candidate == null)
                {
                    diagnostics.SkippedInvalidTimestamp++;
                    continue;
                }

                if (!IsTimestampWithinExportRange(candidate.FormatTime))
                {
                    diagnostics.SkippedOutOfRangeTimestamp++;
                    continue;
                }

                // The first in-range record is always taken, whatever its type or time.
                if (PendingLogRows.Count == 0)
                {
                    PendingLogRows.Add(candidate);
                    diagnostics.FirstAccepted++;
                    recordsWritten++;
                    continue;
                }

                var lastIndex = PendingLogRows.Count - 1;
                var lastTimestamp = PendingLogRows[lastIndex].FormatTime;

                if (IsReplaceCandidate(PendingLogRows, candidate))
                {
                    PendingLogRows.Add(candidate);
                    diagnostics.Appended++;
                    recordsWritten++;
                    continue;
                }

                // A record strictly later than the last row is appended; an equal time falls
                // through to SkippedEqualTimestamp at the end of the loop.
                if (candidate.FormatTime > lastTimestamp)
                {
                    PendingLogRows.Add(candidate);
                    diagnostics.Appended++;
                    recordsWritten++;
                    continue;
                }

                // An earlier record either replaces a last row that jumped ahead, in place and
                // with the row count unchanged, or is dropped as a rewind.
                if (candidate.FormatTime < lastTimestamp)
                {
                    if (IsReplaceableForwardOutlier(lastIndex, candidate))
                    {
                        PendingLogRows[lastIndex] = candidate;
                        diagnostics.DroppedForwardOutlierTimestamp++;
                        recordsWritten++;
                        continue;
                    }

                    diagnostics.SkippedRewindTimestamp++;
                    continue;
                }

                diagnostics.SkippedEqualTimestamp++;
            }

            // LastLogTimeBuf and WriteLogIndex follow the newest row and the row count after each
            // block; FinalOutputRows is refreshed even when nothing was accepted.
            if (PendingLogRows.Count > 0)
            {
                LastLogTimeBuf = PendingLogRows[PendingLogRows.Count - 1].FormatTime;
                WriteLogIndex = (uint)PendingLogRows.Count;
            }

            diagnostics.FinalOutputRows = PendingLogRows.Count;

            return recordsWritten;
        }

        public void ExcuteSave()
        {
            // Commits the newest time accepted by Add into LastLogTime.
            LastLogTime = LastLogTimeBuf;
            LogDataBuf.Clear();
        }

        public void CheckExcute()
        {
            // Reverse of ExcuteSave: resets LastLogTimeBuf to the committed LastLogTime.
            LastLogTimeBuf = LastLogTime;
            LogDataBuf.Clear();
        }

        public int RemoveLast(int _num = 1)
        {
            return 0;
        }

        /// <summary>
        /// CSVファイル作成&出力処理
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            var compleate = false;
            var currentSrcPath = string.Empty;
            // Only a prepared session with a valid index has a target file; otherwise Close just
            // releases the writer.
            if (SessionPrepared && CurrentAttemptIndex >= 0 && CurrentAttemptIndex < AttemptFilePaths.Count)
            {
                currentSrcPath = AttemptFilePaths[CurrentAttemptIndex];
            }
            try
            {
                if(LogDataSW != null)
                {
                    LogDataSW.Close();
                    LogDataSW.Dispose();
                    LogDataSW = null;
                }

                if (!string.IsNullOrEmpty(currentSrcPath))
                {
                    // The attempt file is rebuilt from scratch from PendingLogRows on every Close,
                    // so calling Close twice produces the same file.
                    using (var rw = new StreamWriter(currentSrcPath, false))
                    {
                        rw.Write(CreateTexCSVHead(DevName, Times[0], Times[1], SerialNumberInside, MainVersion, TFTVersion));

                        uint index = 0;

                        // Rows are sorted by time before numbering: Full rows get No 0, 1, 2 in
                        // that order, Lid and Battery rows are numbered from 0 within their own
                        // type, and Temp rows keep whatever No they already had.
                        var fullLog = PendingLogRows.OrderBy(x => x.FormatTime).ToList();
                        fullLog.Where(x => x.RecordType == Models.LogRecordType.Full).ToList().ForEach(x => { x.No = (index++).ToString(); });
                        Models.LogDataModel[] logs_t = fullLog.Where(x => x.RecordType == Models.LogRecordType.Temp).ToArray();
                        Models.LogDataModel[] logs_l = fullLog.Where(x => x.RecordType == Models.LogRecordType.Lid).Select((x, i) => { x.No = i.ToString(); return x; }).ToArray();
                        Models.LogDataModel[] logs_b = fullLog.Where(x => x.RecordType == Models.LogRecordType.Battery).Select((x, i) => { x.No = i.ToString(); return x; }).ToArray();
                        // Each per-type list is padded with nulls to the total row count so the
                        // Zip chain, which stops at the shortest sequence, emits one line per row;
                        // with 5 rows and 2 Lid entries, the lid group is blank on CSV rows 3 to
                        // 5.
                        var maxCount = fullLog.Count;

                        var logs_ts = logs_t.Concat(Enumerable.Repeat<Models.LogDataModel>(null, maxCount - logs_t.Length)).ToArray();
                        var logs_ls = logs_l.Concat(Enumerable.Repeat<Models.LogDataModel>(null, maxCount - logs_l.Length)).ToArray();
                        var logs_bs = logs_b.Concat(Enumerable.Repeat<Models.LogDataModel>(null, maxCount - logs_b.Length)).ToArray();
                        foreach (var log in fullLog.Zip(logs_ts, (Full, Temp) => new { Full, Temp }).Zip(logs_ls, (left, Lid) => new { left.Full, left.Temp, Lid }).Zip(logs_bs, (left, Battery) => new { left.Full, left.Temp, left.Lid, Battery }).ToArray())
                        {
                            rw.WriteLine(OutputCsvRecord((log.Full, log.Temp, log.Lid, log.Battery)));
                        }
                        rw.Flush();
                    }
                }

                // Records how many rows were written for this attempt.
                GetCurrentAttemptDiagnostics().FinalOutputRows = PendingLogRows.Count;
                compleate = true;
            }
            catch (Exception)
            {
                // A half-written attempt file is not left to be compared and saved.
                DeleteFileIfExists(currentSrcPath);
            }
            finally
            {
                // The writer reference is cleared even after a failure so StartAttempt can open a
                // new one.
                LogDataSW = null;
            }
            // True only when the writer release and the file rewrite both completed.
            return compleate;
        }
        #endregion
    }
}
