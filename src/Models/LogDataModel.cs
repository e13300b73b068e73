/*
 * Turns one log record from a byte buffer into a model of temperatures, error bits, lid state or
 * battery state. CreateLogData is the checked entry point. A record starting with the four-byte
 * eyecatcher is an event record and needs a timestamp at offset 6 within MAX_VALID_UNIX_SECONDS
 * and a matching trailing CRC-32. Any other record needs its first four bytes within that limit.
 * Valid records go through the private constructor to ToEventFormat or ToFormat, and invalid ones
 * give null.
 */
using LogReader.Data;
using System;
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Linq;

namespace LogReader.Models {

  /// <summary>
  /// Read from byte 4 of an event record by a plain cast, so a byte outside 0–2 gives an unnamed
  /// value.
  /// </summary>
  internal enum LogRecordType : byte {
    Temp = 0,
    /// <summary>
    /// Another name of Temp: the combined CSV columns list the temperature records under it.
    /// </summary>
    Full = Temp,
    Lid = 1,
    Battery = 2,
  }

  internal class LogDataModel {
    private ulong CountTimeInside;
    private DateTime FormatTimeInside;
    private string ErrorCodeInside = string.Empty;
    private double BoxInsideTemperatureInside;
    private double TargetTemperatureInside;
    private double UplimitTemperatureInside;
    private double DownlimitTemperatureInside;
    private double OutSideTemperatureInside;
    private int LidOpenInside;

    /// <summary>
    /// Event record layout: bytes 0–3 are the eyecatcher, 4 is the kind, and 6–9 hold little-endian
    /// Unix seconds. From byte 10 comes either the lid byte or two battery bytes, of which only
    /// byte 11 is read.
    /// </summary>
    private const int eventLogKindOffset = 4;
    private const int eventLogDateTimeOffset = 6;
    private const int eventLogLidDataOffset = 10;
    private const int eventLogBeforeBatteryDataOffset = 10;

    private const uint MAX_VALID_UNIX_SECONDS = 4102444800; // 2100-01-01 00:00:00 UTC
    private static readonly byte[] eventLogEyecatcher = new byte[4] { 0XAA, 0X55, 0XA5, 0X0A };
    /// <summary>
    /// A measurement record is 16 bytes. ToFormat requires at least this many bytes both from the
    /// offset to the buffer end and in a nonzero _len.
    /// </summary>
    public static readonly int DataFormatSize = 16;
    public static readonly int DataOccupancySize = 16;

    public ulong Time {
      get {
        return CountTimeInside;
      }
      set {
        CountTimeInside = value;
      }
    }
    public DateTime FormatTime {
      get {
        return FormatTimeInside;
      }
      set {
        FormatTimeInside = value;
      }
    }
    public double BoxInsideTemperature {
      get {
        return BoxInsideTemperatureInside;
      }
      set {
        BoxInsideTemperatureInside = value;
      }
    }

    public string ErrorCode {
      get {
        return ErrorCodeInside;
      }
      set {
        ErrorCodeInside = value;
      }
    }

    public double TargetTemperature {
      get {
        return TargetTemperatureInside;
      }
      set {
        TargetTemperatureInside = value;
      }
    }

    public double UplimitTemperature {
      get {
        return UplimitTemperatureInside;
      }
      set {
        UplimitTemperatureInside = value;
      }
    }

    public double DownlimitTemperature {
      get {
        return DownlimitTemperatureInside;
      }
      set {
        DownlimitTemperatureInside = value;
      }
    }

    public double OutsideTemperature {
      get {
        return OutSideTemperatureInside;
      }
      set {
        OutSideTemperatureInside = value;
      }
    }
    public int LidOpen {
      get {
        return LidOpenInside;
      }
      set {
        LidOpenInside = value;
      }
    }

    public string No { get; set; } = string.Empty;
    public LogRecordType RecordType { get; set; }
    public string BatteryState { get; set; } = string.Empty;

    public LogDataModel() {
    }

    /// <summary>
    /// Ignores the eyecatcher and always parses a measurement record from offset 0; _len 0 means
    /// the rest of the buffer. A failed parse leaves the fields reset instead of throwing.
    /// </summary>
    public LogDataModel(byte[] _srcdata, int _len = 0) {
      ToFormat(_srcdata, 0, _len);
    }

    private LogDataModel(byte[] _srcdata, int _offset, int _len = 0) {
      var data = _srcdata.AsSpan(_offset, _len);

      if (IsEventLogRecord(data)) {
        ToEventFormat(data);
      }
      else {
        ToFormat(_srcdata, _offset, _len);
      }
    }

    /// <summary>
    /// The span is exactly _len bytes, so for an event record _len must be the whole record. With
    /// _len 20 the CRC covers bytes 0–15 and is compared with the little-endian value in bytes
    /// 16–19.
    /// </summary>
    public static LogDataModel? CreateLogData(byte[] _srcdata, int _offset, int _len = 0) {
      var data = _srcdata.AsSpan(_offset, _len);

      bool isValid = false;

      if (IsEventLogRecord(data)) {
        isValid = IsValidateUnixTime(data.Slice(eventLogDateTimeOffset, sizeof(uint))) && IsValidateEventRecordCRC(data);
      }
      else {
        var datetimeBytes = data[..4];
        isValid = IsValidateUnixTime(datetimeBytes);
      }
      return isValid ? new LogDataModel(_srcdata, _offset, _len) : null;
    }

    private void ToEventFormat(ReadOnlySpan<byte> src) {
      RecordType = (LogRecordType)src[eventLogKindOffset];
      No = string.Empty;
      Time = 0;
      FormatTime = ConvertToDateTime(src.Slice(eventLogDateTimeOffset, sizeof(UInt32)));
      BoxInsideTemperature = 0;
      ErrorCode = string.Empty;
      TargetTemperature = 0;
      UplimitTemperature = 0;
      DownlimitTemperature = 0;
      OutsideTemperature = 0;
      // LidOpen is byte 10 only for Lid events and -1 for every other kind. BatteryState is empty
      // for Lid events and is otherwise mapped from bytes 10–11, Temp events included.
      LidOpen = (src[eventLogKindOffset] == (int)LogRecordType.Lid) ? src[eventLogLidDataOffset] : -1;
      BatteryState = (src[eventLogKindOffset] == (int)LogRecordType.Lid) ? string.Empty : GetBatteryStateString(src.Slice(eventLogBeforeBatteryDataOffset,2));
    }

    /// <summary>
    /// Layout from _offset: bytes 0–3 are Unix seconds, 6 holds error bits and 7 the lid byte. The
    /// pairs 4–5 inside, 8–9 target, 10–11 upper, 12–13 lower and 14–15 outside are signed
    /// little-endian tenths of a degree. A short buffer or any exception returns false with the
    /// fields reset.
    /// </summary>
    private bool ToFormat(byte[] _srcdata, int _offset = 0, int _len = 0) {
      bool ret = false;
      try {
        int Len = 0;

        if (_srcdata == null) {
          return false;
        }
        if ((_srcdata.Length - _offset) < DataFormatSize) {
          return false;
        }

        if (_len == 0) {
          Len = _srcdata.Length - _offset;
        }
        else {
          if (_len >= DataFormatSize) {
            Len = _len;
          }
          else {
            return false;
          }
        }

        if (Len < DataOccupancySize) {
          return false;
        }

        var basedate = new DateTime(1970, 1, 1);
        // Time keeps the raw value even above the limit; in that case FormatTime becomes
        // DateTime.MinValue instead.
        CountTimeInside = (uint)(_srcdata[_offset + 0] | ((_srcdata[_offset + 1] << 8) & 0xFF00) | ((_srcdata[_offset + 2] << 16) & 0xFF0000) | ((_srcdata[_offset + 3] << 24) & 0xFF000000));
        if (CountTimeInside <= MAX_VALID_UNIX_SECONDS) {
          FormatTime = basedate.AddSeconds(CountTimeInside);
        }
        else {
          FormatTime = DateTime.MinValue;
        }
        // The high byte is cast to short to keep the sign. Bytes F6 FF give 0xF6 | -256 = -10, so
        // -1.0, while bytes E7 00 give 23.1.
        BoxInsideTemperature = (_srcdata[_offset + 4] | (short)(_srcdata[_offset + 5] << 8)) / 10.0;

        ErrorCode = "";
        // Each set bit i adds "E{i+1} " with a trailing space, so 0x05 gives "E1 E3 " and 0 gives
        // an empty string.
        for (int i = 0; i < 8; i++) {
          if (((_srcdata[_offset + 6] >> i) & 0x01) != 0) {
            ErrorCode += string.Format("E{0} ", i + 1);
          }
        }

        TargetTemperature = (_srcdata[_offset + 8] | (short)(_srcdata[_offset + 9] << 8)) / 10.0;
        UplimitTemperature = (_srcdata[_offset + 10] | (short)(_srcdata[_offset + 11] << 8)) / 10.0;
        DownlimitTemperature = (_srcdata[_offset + 12] | (short)(_srcdata[_offset + 13] << 8)) / 10.0;
        OutsideTemperature = (_srcdata[_offset + 14] | (short)(_srcdata[_offset + 15] << 8)) / 10.0;

        LidOpen = _srcdata[_offset + 7];
        ret = true;
      }
      catch (Exception) { 
      }
      finally {
        if (!ret) {
          // エラー時に設定されてしまっている可能はあるので、
          // データ変換エラー時は初期化
          CountTimeInside = 0;
          FormatTime = DateTime.MinValue;
          BoxInsideTemperature = 0;
          ErrorCode = string.Empty;
          TargetTemperature = 0;
          UplimitTemperature = 0;
          DownlimitTemperature = 0;
          OutsideTemperature = 0;
          LidOpen = 0;
        }
      }
      return ret;
    }

    /// <summary>
    /// A span shorter than four bytes makes Slice throw.
    /// </summary>
    public static bool IsEventLogRecord(ReadOnlySpan<byte> logRecord) {
      return logRecord.Slice(0, eventLogEyecatcher.Length).SequenceEqual(eventLogEyecatcher);
    }

    public static uint ConvertToUnixTime(ReadOnlySpan<byte> datetimeBytes) {
      return BinaryPrimitives.ReadUInt32LittleEndian(datetimeBytes);
    }

    /// <summary>
    /// The limit is inclusive.
    /// </summary>
    public static bool IsValidateUnixTime(ReadOnlySpan<byte> datetimeBytes) {
      return (ConvertToUnixTime(datetimeBytes) <= MAX_VALID_UNIX_SECONDS);
    }

    /// <summary>
    /// Has no range check. The result counts from the 1970 epoch with DateTimeKind.Unspecified.
    /// </summary>
    public static DateTime ConvertToDateTime(ReadOnlySpan<byte> datetimeBytes) {
      var time = ConvertToUnixTime(datetimeBytes);
      return (new DateTime(1970, 1, 1).AddSeconds(time));
    }

    /// <summary>
    /// The last four bytes hold the stored CRC-32, little-endian. The CRC is computed over every
    /// byte before them, eyecatcher included.
    /// </summary>
    private static bool IsValidateEventRecordCRC(ReadOnlySpan<byte> logRecord) {
      int logRecordSize = logRecord.Length - sizeof(UInt32);
      ReadOnlySpan<byte> eventBuf = logRecord.Slice(0, logRecordSize);
      ReadOnlySpan<byte> crc32 = logRecord.Slice(logRecordSize, sizeof(UInt32));
      uint calculatedCrc =  Crc32.HashToUInt32(eventBuf);
      uint dataCrc = BinaryPrimitives.ReadUInt32LittleEndian(crc32);
      return calculatedCrc == dataCrc;
    }

    /// <summary>
    /// Only the second byte is used, and it needs an exact table match. So 0x04 gives Charging,
    /// while a combined 0x06 gives Unknown through the null Text of the default tuple.
    /// </summary>
    private static string GetBatteryStateString(ReadOnlySpan<byte> batteryStates) {
      (byte Code, string Text)[] dictionary = [
        (0x00, "AC"),
        (0x02, "LowBattery"),
        (0x04, "Charging"),
        (0x08, "FullBattery"),
        (0x10, "Battery"),
        ];
      var afterCode = batteryStates[1];
      var state = dictionary.FirstOrDefault(x => x.Code == afterCode).Text ?? "Unknown";
      return state ?? "";
    }
  }
}
