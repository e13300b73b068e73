/*
 * Drives GeneralProtocolModel through each device job. Requests are queued with its request
 * methods and drained by GetPackResult. Answers go to AnalysisData, whose result list is searched
 * by code and decoded by the matching Return or Respone method. Requests and answers share one
 * shape: 0x03, a sub-frame count, then sub-frames of length, code and data, where the length
 * counts the code byte. SubFrame and Answer build that shape by hand so expected bytes can be
 * compared.
 */
using LogReader.Data;
using LogReader.Models;
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace LogReader.Tests
{
    /// <summary>
    /// Requests and answers as MainWindow builds and reads them for each device job.
    /// </summary>
    public class GeneralProtocolModelTests
    {
        private static byte[] SubFrame(GeneralProtocolData.Code _code, params byte[] _data)
        {
            // Four data bytes give a length byte of 0x05: the data plus one for the code.
            return new byte[] { (byte)(_data.Length + 1), (byte)_code }.Concat(_data).ToArray();
        }

        private static byte[] Answer(params byte[][] _subframes)
        {
            return new byte[] { 0x03, (byte)_subframes.Length }.Concat(_subframes.SelectMany(s => s)).ToArray();
        }

        private static byte[] Find(GeneralProtocolModel _protocol, GeneralProtocolData.Code _code)
        {
            // Single throws if the code is absent or appears twice, so each answer here carries a
            // code once.
            return _protocol.GetAnalysisResult().Single(s => s.Code == _code).Data;
        }

        [Fact]
        public void DeviceInfo_RequestAndAnswer()
        {
            var protocol = new GeneralProtocolModel();
            protocol.GetVersion();
            protocol.GetSerialNumberAdd2Pack();
            protocol.GetDeviceName();
            protocol.GetLogTimeRangeAdd2Pack();
            // Each of the four requests queues a sub-frame of length 2, its code and a 0x00 data
            // byte, and one GetPackResult returns all four under count 0x04.
            Assert.Equal(new byte[] { 0x03, 0x04, 0x02, 0x5C, 0x00, 0x02, 0x19, 0x00, 0x02, 0x1F, 0x00, 0x02, 0x52, 0x00 }, protocol.GetPackResult());
            // The previous call emptied the queue, so a second read gives null.
            Assert.Null(protocol.GetPackResult());

            // Slot count 0x02, then per slot its number, a length and that many ASCII bytes.
            byte[] version = { 0x02, 0x01, 0x03, (byte)'1', (byte)'.', (byte)'2', 0x02, 0x03, (byte)'3', (byte)'.', (byte)'4' };
            // The sub-frame with code 0x7F matches no known answer and is left out, so five
            // sub-frames yield four results.
            byte[] answer = Answer(
                SubFrame(GeneralProtocolData.Code.ReturnVersion, version),
                new byte[] { 0x03, 0x7F, 0xAA, 0xBB },
                SubFrame(GeneralProtocolData.Code.ReturnSerialNumber, Encoding.ASCII.GetBytes("SN0001")),
                SubFrame(GeneralProtocolData.Code.ReturnDeviceName, Encoding.ASCII.GetBytes("EVRAVAN-ONE")),
                SubFrame(GeneralProtocolData.Code.ReturnLogTimeRange, 0x6B, 0x0E, 0x0E, 0x00, 0x6B, 0x1E, 0x57, 0x88));
            Assert.True(protocol.AnalysisData(answer));
            Assert.Equal(4, protocol.GetAnalysisResult().Count);

            Assert.Equal(new[] { "1.2", "3.4" }, protocol.ReturnVersion(Find(protocol, GeneralProtocolData.Code.ReturnVersion)));
            Assert.Equal("SN0001", protocol.ReturnSerialNumberFDA(Find(protocol, GeneralProtocolData.Code.ReturnSerialNumber)));
            Assert.Equal("EVRAVAN-ONE", protocol.ReturnDeviceName(Find(protocol, GeneralProtocolData.Code.ReturnDeviceName)));
            // Times are big-endian seconds from 1970 in UTC: 0x6B0E0E00 = 1796083200 is 2026-12-01
            // 00:00, and 0x6B1E5788 = 1797150600 is 08:30 on the 13th.
            Assert.Equal(new[] { new DateTime(2026, 12, 1), new DateTime(2026, 12, 13, 8, 30, 0) }, protocol.ReturnLogTimeRangeFDA(Find(protocol, GeneralProtocolData.Code.ReturnLogTimeRange)));
        }

        [Fact]
        public void Answers_MalformedPartsAreSkippedOrRefused()
        {
            var protocol = new GeneralProtocolModel();
            // The answer starts with 0x13 rather than 0x03, so it is refused as a whole.
            Assert.False(protocol.AnalysisData(new byte[] { 0x13, 0x01, 0x02, 0x5D, 0x00 }));
            // A truncated last sub-frame ends the parse; those before it stay.
            Assert.True(protocol.AnalysisData(Answer(SubFrame(GeneralProtocolData.Code.ReturnLogDataSize, 0, 0, 0, 1), new byte[] { 0x05, 0x57, 0x00 })));
            Assert.Equal(GeneralProtocolData.Code.ReturnLogDataSize, protocol.GetAnalysisResult().Single().Code);

            // A slot outside 1..count is skipped; a slot never sent stays null.
            Assert.Equal(new string?[] { "A", null }, protocol.ReturnVersion(new byte[] { 0x02, 0x05, 0x01, (byte)'X', 0x01, 0x01, (byte)'A' }));
            // Seconds past 2100 give MinValue; a short answer gives default times.
            Assert.Equal(new[] { DateTime.MinValue, new DateTime(1970, 1, 1, 1, 0, 0) }, protocol.ReturnLogTimeRangeFDA(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0x00, 0x0E, 0x10 }));
            // Three bytes cannot hold even the first four-byte time.
            Assert.Equal(new DateTime[2], protocol.ReturnLogTimeRangeFDA(new byte[] { 0x00, 0x00, 0x0E }));
        }

        [Fact]
        public void Export_RequestsAndLogDataAnswers()
        {
            var protocol = new GeneralProtocolModel();
            protocol.SetTimeRangeForLogDataAdd2Pack(new DateTime(2026, 12, 1), new DateTime(2026, 12, 31, 23, 59, 59));
            // Code 0x54 with length 9 carries start and end as big-endian seconds; 0x6B36EC7F =
            // 1798761599 is 2026-12-31 23:59:59.
            Assert.Equal(new byte[] { 0x03, 0x01, 0x09, 0x54, 0x6B, 0x0E, 0x0E, 0x00, 0x6B, 0x36, 0xEC, 0x7F }, protocol.GetPackResult());
            protocol.GetNextLogDataAdd2Pack(256, 15);
            // The start index 256 is sent as the four big-endian bytes 0x00000100, then the record
            // count 15 in one byte.
            Assert.Equal(new byte[] { 0x03, 0x01, 0x06, 0x56, 0x00, 0x00, 0x01, 0x00, 0x0F }, protocol.GetPackResult());
            protocol.SetEndLogDataReadAdd2Pack();
            Assert.Equal(new byte[] { 0x03, 0x01, 0x02, 0x58, 0x01 }, protocol.GetPackResult());

            Assert.Equal(256u, protocol.ReturnLogDataSizeFDA(new byte[] { 0x00, 0x00, 0x01, 0x00 }));
            // Fewer than four bytes give a size of 0.
            Assert.Equal(0u, protocol.ReturnLogDataSizeFDA(new byte[] { 0x01, 0x00 }));

            // One sub-frame carries at most 254 bytes: 15 records after Index, PackNum, PackIndex and Num.
            byte[] records = Enumerable.Range(0, 15 * LogDataModel.DataFormatSize).Select(i => (byte)i).ToArray();
            // The header reads index 0x00000100 = 256, PackNum 2, PackIndex 1, Num 15, then 240
            // record bytes; the length byte is 247 + 1 = 248.
            Assert.True(protocol.AnalysisData(Answer(SubFrame(GeneralProtocolData.Code.ReturnLogData, new byte[] { 0x00, 0x00, 0x01, 0x00, 0x02, 0x01, 0x0F }.Concat(records).ToArray()))));
            var log = protocol.ReturnLogDataFDA(Find(protocol, GeneralProtocolData.Code.ReturnLogData));
            Assert.Equal((256u, (byte)2, (byte)1, (byte)15), (log.Index, log.PackNum, log.PackIndex, log.Num));
            Assert.Equal(records, log.Data);
            // Three bytes cannot hold the four-byte index, so Data comes back empty.
            Assert.Empty(protocol.ReturnLogDataFDA(new byte[] { 0x00, 0x00, 0x01 }).Data);
        }

        [Fact]
        public void FactoryReset_RequestAndAnswer()
        {
            var protocol = new GeneralProtocolModel();
            protocol.InitialSystem();
            // Code 0x04 is sent with four fixed data bytes under length 0x05.
            Assert.Equal(new byte[] { 0x03, 0x01, 0x05, 0x04, 0x20, 0x22, 0x09, 0x30 }, protocol.GetPackResult());
            // Only the result code is checked here; the 0x01 data byte is not decoded.
            Assert.True(protocol.AnalysisData(Answer(SubFrame(GeneralProtocolData.Code.ResponeIntial, 0x01))));
            Assert.Equal(GeneralProtocolData.Code.ResponeIntial, protocol.GetAnalysisResult().Single().Code);
        }

        [Fact]
        public void PasswordReset_RequestAndAnswer()
        {
            var protocol = new GeneralProtocolModel();
            protocol.ResetPassword();
            Assert.Equal(new byte[] { 0x03, 0x01, 0x05, 0x21, 0x20, 0x18, 0x06, 0x20 }, protocol.GetPackResult());
            Assert.True(protocol.AnalysisData(Answer(SubFrame(GeneralProtocolData.Code.ResponeResetPassword, 0x01))));
            Assert.True(protocol.ResponeResetPasswordFDA(Find(protocol, GeneralProtocolData.Code.ResponeResetPassword)));
            // A lone 0x00 and a two-byte answer are both refused; in these cases only the single
            // byte 0x01 passes.
            Assert.False(protocol.ResponeResetPasswordFDA(new byte[] { 0x00 }));
            Assert.False(protocol.ResponeResetPasswordFDA(new byte[] { 0x01, 0x01 }));
        }

        [Fact]
        public void DeleteLogData_RequestAndAnswer()
        {
            var protocol = new GeneralProtocolModel();
            protocol.DeleteLogData();
            // Same shape as the other reset requests: code 0x62 with four fixed data bytes.
            Assert.Equal(new byte[] { 0x03, 0x01, 0x05, 0x62, 0x20, 0x18, 0x20, 0x22 }, protocol.GetPackResult());
            Assert.True(protocol.AnalysisData(Answer(SubFrame(GeneralProtocolData.Code.ResponeDeleteLogData, 0x01, 0x00))));
            // The two-byte answer 0x01 0x00 counts as success, while 0x00 alone does not.
            Assert.True(protocol.ResponeDeleteLogDataFDA(Find(protocol, GeneralProtocolData.Code.ResponeDeleteLogData)));
            Assert.False(protocol.ResponeDeleteLogDataFDA(new byte[] { 0x00 }));
        }
    }
}
