/*
 * Builds device log records by hand and passes them to LogDataModel.CreateLogData, which reads one
 * record of DataFormatSize bytes from the position given as its second argument. Temperature
 * records begin with a little-endian time. Event records begin with 0xAA 0x55 0xA5 0x0A and end in
 * a CRC-32. Records with a wrong CRC or a time past 2100 yield null.
 */
using LogReader.Models;
using System;
using System.Buffers.Binary;
using System.IO.Hashing;
using System.Linq;
using Xunit;

namespace LogReader.Tests
{
    /// <summary>
    /// The 16-byte records that the export reads from the device.
    /// </summary>
    public class LogDataModelTests
    {
        private static readonly byte[] Time = { 0x88, 0x57, 0x1E, 0x6B };   // 2026-12-13 08:30:00, little-endian

        private static byte[] EventRecord(LogRecordType _kind, byte _data0, byte _data1)
        {
            // Layout: marker at bytes 0-3, kind at 4, a zero at 5, time at 6-9, the two data bytes
            // at 10-11, and zeros at 12-15 that the CRC replaces.
            byte[] record = new byte[] { 0xAA, 0x55, 0xA5, 0x0A, (byte)_kind, 0x00 }.Concat(Time).Concat(new byte[] { _data0, _data1, 0, 0, 0, 0 }).ToArray();
            // CRC-32 over bytes 0-11, stored little-endian in the last four bytes so the record
            // checks.
            BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(12), Crc32.HashToUInt32(record.AsSpan(0, 12)));
            return record;
        }

        [Fact]
        public void TemperatureRecord_Decodes()
        {
            // After the leading 0xFF come the time, then little-endian signed tenths; for example,
            // 0x9C 0xFF = -100 gives -10.0 and 0xEA 0x00 = 234 gives 23.4. 0x05 has bits 0 and 2
            // set, giving "E1 E3 ", and 0x01 is the lid byte.
            byte[] data = new byte[] { 0xFF }.Concat(Time)
                .Concat(new byte[] { 0x9C, 0xFF, 0x05, 0x01, 0x32, 0x00, 0x50, 0x00, 0xE7, 0xFF, 0xEA, 0x00 }).ToArray();

            var log = LogDataModel.CreateLogData(data, 1, LogDataModel.DataFormatSize)!;

            Assert.Equal(LogRecordType.Full, log.RecordType);
            Assert.Equal(new DateTime(2026, 12, 13, 8, 30, 0), log.FormatTime);
            Assert.Equal(-10.0, log.BoxInsideTemperature);
            Assert.Equal("E1 E3 ", log.ErrorCode);
            Assert.Equal(1, log.LidOpen);
            Assert.Equal((5.0, 8.0, -2.5, 23.4), (log.TargetTemperature, log.UplimitTemperature, log.DownlimitTemperature, log.OutsideTemperature));
        }

        [Fact]
        public void EventRecords_LidAndBattery()
        {
            var lid = LogDataModel.CreateLogData(EventRecord(LogRecordType.Lid, 0x01, 0x00), 0, LogDataModel.DataFormatSize)!;
            Assert.Equal((LogRecordType.Lid, 1, ""), (lid.RecordType, lid.LidOpen, lid.BatteryState));
            Assert.Equal(new DateTime(2026, 12, 13, 8, 30, 0), lid.FormatTime);

            var battery = LogDataModel.CreateLogData(EventRecord(LogRecordType.Battery, 0x10, 0x04), 0, LogDataModel.DataFormatSize)!;
            // The battery record reports LidOpen as -1 rather than a lid state.
            Assert.Equal((LogRecordType.Battery, -1, "Charging"), (battery.RecordType, battery.LidOpen, battery.BatteryState));
            // Battery data bytes that match no known state give "Unknown".
            var unknown = LogDataModel.CreateLogData(EventRecord(LogRecordType.Battery, 0x00, 0x77), 0, LogDataModel.DataFormatSize)!;
            Assert.Equal("Unknown", unknown.BatteryState);
        }

        [Fact]
        public void Records_WithBadCrcOrTimePast2100_AreRefused()
        {
            byte[] badCrc = EventRecord(LogRecordType.Lid, 0x01, 0x00);
            // One bit of the stored CRC is changed.
            badCrc[15] ^= 0x01;
            Assert.Null(LogDataModel.CreateLogData(badCrc, 0, LogDataModel.DataFormatSize));

            byte[] lateEvent = EventRecord(LogRecordType.Lid, 0x01, 0x00);
            // Byte 9 is the top byte of the little-endian time, making it 0xF51E5788 seconds, past
            // 2100; the CRC is recomputed so only the time is wrong.
            lateEvent[9] = 0xF5;
            BinaryPrimitives.WriteUInt32LittleEndian(lateEvent.AsSpan(12), Crc32.HashToUInt32(lateEvent.AsSpan(0, 12)));
            Assert.Null(LogDataModel.CreateLogData(lateEvent, 0, LogDataModel.DataFormatSize));

            byte[] lateRecord = new byte[16];
            // Without the event marker the time sits in bytes 0-3, so byte 3 = 0xF5 gives
            // 0xF5000000 seconds, past 2100.
            lateRecord[3] = 0xF5;
            Assert.Null(LogDataModel.CreateLogData(lateRecord, 0, LogDataModel.DataFormatSize));
        }
    }
}
