/*
 * Builds outgoing command payloads and parses incoming ones for a request/response protocol made
 * of a one-byte packet code, a one-byte sub-packet count and length-prefixed sub-packets. On the
 * outgoing side, the Add, Get and Set methods queue sub-packets in SendSUFs, and GetPackResult
 * serializes the whole queue into one payload and empties it. On the incoming side, AnalysisData
 * fills RecvSUFs with the sub-packets whose codes are known, and GetAnalysisResult hands out that
 * same list. The Return and Respone methods then decode the data bytes of single sub-packets.
 */
using LogReader.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace LogReader.Models
{
    /// <summary>
    /// 通用数据模型协议
    /// 协议格式：包编码 + 子包个数 + SUF1 + SUF2 + ... + SUFN
    /// 各格式字段的含义：
    /// 包编码：1个字节，高4位为0
    /// 子包个数：1个字节，确定被SUF包含子包的个数
    /// SUF：子包结构：子包长度 + 子包编码 + 子包数据
    /// 子包长度：1个字节，子包编码和子包数据的总长度
    /// 子包编码：1个字节，
    /// 子包数据：子包长度-1个字节
    /// 例子：
    /// 包编码：0x03
    /// 子包个数：0x03                  该数据包后续子包个数
    /// 子包长度：0x02                  该子包数据长度
    /// 子包编码：0x02                  获取系统版本
    /// 子包数据：0x00
    /// 子包长度：0x02                  该子包数据长度
    /// 子包编码：0x03                  获取设备名称
    /// 子包数据：0x00
    /// 子包长度：0x02                  该子包数据长度
    /// 子包编码：0x09                  获取序列号
    /// 子包数据：0x00
    /// 数据交互方式：一问一答 
    /// </summary>
    internal class GeneralProtocolModel
    {
        /// <summary>
        /// 子包结构
        /// </summary>
        public struct SmallUnitFrame
        {
            /// <summary>
            /// Code comes from GeneralProtocolData.Code, and Data holds the sub-packet data without
            /// its length and code bytes.
            /// </summary>
            public GeneralProtocolData.Code Code;
            public byte[] Data;
        }

        /// <summary>
        /// 接收到的子包
        /// </summary>
        private readonly List<SmallUnitFrame> RecvSUFs = new();

        /// <summary>
        /// 待发送的子包
        /// </summary>
        private readonly List<SmallUnitFrame> SendSUFs = new(); 

        /// <summary>
        /// 构造函数
        /// </summary>
        public GeneralProtocolModel()
        { }

        /// <summary>
        /// 数据包解包
        /// </summary>
        /// <param name="_data">需要解包的数据</param>
        /// <returns>解包操作的返回结果</returns>
        private bool Unpack(byte[] _data)
        {
            // Returns true whenever there are at least 3 bytes and the first byte's high nibble is
            // zero, even if no sub-packet could be read. On false, RecvSUFs keeps the result of
            // the previous parse.
            bool ret = false;
            SmallUnitFrame recvinfo;
            int pos = 0;
            int len = 0;
            byte count = 0;

            if(_data != null && _data.Length >= 3)
            {
                if((_data[0] & 0xF0) == 0)      //协议内容正确性检查
                {
                    //解数据包个数
                    count = _data[1];
                    //准备解数据
                    pos = 2;
                    len = 0;
                    // Earlier results are dropped only after the header check passes.
                    RecvSUFs.Clear();
                    for (int i = 0; i < count; i++)
                    {
                        // Stops early when the declared count runs past the data; sub-packets read
                        // so far are kept.
                        if(pos >= _data.Length)
                        {
                            break;      //防止数据包至少使用2字节，但是有错误可能无法达到两字节，跳出来解析下数据
                        }
                        recvinfo.Code = GeneralProtocolData.Code.Unknow;        //清除默认值
                        // A length byte L covers the code plus L-1 data bytes, so each sub-packet
                        // takes L+1 bytes. Example: {0x03, 0x01, 0x03, 0x02, 0x41, 0x42} holds one
                        // sub-packet with L = 3, code 0x02 and data {0x41, 0x42}, and pos ends at
                        // 6.
                        len = _data[pos] - 1;   //获得子数据包长度，去掉编码的一个字节
                        //防止数据错位
                        if (len < 0 || pos + 2 + len > _data.Length)
                        {
                            // A zero length byte, or a sub-packet running past the end, stops
                            // parsing at that point.
                            break;
                        }
                        //查询协议编码
                        if (System.Enum.IsDefined(typeof(GeneralProtocolData.Code), (int)_data[pos + 1]) == true) //子数据包编码合法
                        {
                            recvinfo.Code = (GeneralProtocolData.Code)_data[pos + 1];
                            //过滤未知操作
                            if (recvinfo.Code == GeneralProtocolData.Code.Unknow)
                            {
                                // Defined but Unknow codes are skipped just like undefined ones,
                                // so they never appear in the results.
                                pos += (len + 2);
                                continue;
                            }
                        }
                        else
                        {
                            pos += (len + 2);        //非法的编码丢弃并继续解析
                            continue;
                        }
                        recvinfo.Data = new byte[len];
                        Buffer.BlockCopy(_data, pos + 2, recvinfo.Data, 0, len);
                        //添加到缓存
                        RecvSUFs.Add(recvinfo);
                        //更新位置
                        pos += (len + 2);
                        // Parsing ends once pos reaches the end of the data, even if count says
                        // more sub-packets follow.
                        if(pos > _data.Count()-1)
                        {
                            break;
                        }
                    }

                    /////////////////////////////数据分析//////////////////
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// 完成数据的解析
        /// </summary>
        /// <param name="_data">需要解析的数据数据</param>
        /// <returns>解析结果</returns>
        public bool AnalysisData(byte[] _data)
        {
            return Unpack(_data);
        }

        /// <summary>
        /// 获取完成数据解析后的结果
        /// </summary>
        /// <returns>解析的结果</returns>
        public List<SmallUnitFrame> GetAnalysisResult()
        {
            // Returns the internal list itself, not a copy, so its contents change on the next
            // successful AnalysisData.
            return RecvSUFs;
        }

        /// <summary>
        /// 返回序列号
        /// </summary>
        /// <param name="_data">接收的数据</param>
        /// <returns>序列号</returns>
        public string ReturnSerialNumberFDA(byte[] _data)
        {
            string ret = "";

            if(_data != null && _data.Length != 0)
            {
                // Decodes all bytes with Encoding.Default; null or empty data gives an empty
                // string.
                ret = System.Text.Encoding.Default.GetString(_data);
            }

            return ret;
        }

        /// <summary>
        /// 返回设备的版本信息：
        /// 缓冲数据为数组：[0]：MainProgram
        ///                   [1]:TFTProgram
        ///                   [2]:BootProgram
        /// </summary>
        /// <param name="_data">接收的数据</param>
        /// <returns>数组：字符串</returns>
        public string[]? ReturnVersion(byte[] _data)
        {
            string[]? ret = null;
            int pos = 0;
            int len = 0;
            int Index = 0;
            byte count = 0;

            if (_data != null && _data.Length != 0)
            {
                // Layout is a count byte, then entries of [slot number][length][text]. Slot
                // numbers 1..count fill ret[slot-1]; other slot numbers are skipped, and slots no
                // entry fills stay null. Example: {0x02, 0x01, 0x02, 'A', 'B', 0x02, 0x01, 'C'}
                // gives {"AB", "C"}. A count of 0, or empty data, returns null.
                count = _data[0];
                if (count != 0)
                {
                    ret = new string[count];
                    pos = 0;
                    len = 0;
                    Index = 1;
                    for (int i = 0; i < count; i++)
                    {
                        if (Index + 1 >= _data.Length)          //防止数据包至少使用2字节，但是出错此处有可能出现数据错误
                        {
                            break;
                        }
                        pos = _data[Index];                      //获得版本序号
                        len = _data[Index+1];                   //获得子数据包长度
                        Index += 2;
                        //防止数据错位,按[序号][长度][字符串]，如果长度不符合则跳过
                        if (Index + len > _data.Length)
                        {
                            break;
                        }else if(pos < 1 || pos > count)
                        {
                            // An out-of-range slot number still consumes its text, so the next
                            // entry stays aligned.
                            Index += len;
                        }else if(pos <= count)
                        {
                            ret[pos - 1] = System.Text.Encoding.Default.GetString(_data, Index, len);
                            Index += len;
                            if (Index > _data.Length)
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 返回记录的时间范围
        /// </summary>
        /// <param name="_data">接收的数据</param>
        /// <returns>开始时间和结束时间</returns>
        public DateTime[]? ReturnLogTimeRangeFDA(byte[] _data)
        {
            // The array is never null. Entries that are not decoded stay DateTime.MinValue, the
            // default for a new DateTime array, so data under 8 bytes gives two MinValue entries.
            DateTime[]? ret = new DateTime[2];
            UInt32 utc = 0;

            try
            {
                if (_data != null && _data.Length >= 4 * 2)
                {
                    // The start time is big-endian seconds counted from 1970-01-01, so bytes 00 00
                    // 00 3C give 1970-01-01 00:01:00. No time zone conversion is applied.
                    utc = (UInt32)(_data[0] << 24 | _data[1] << 16 | _data[2] << 8 | _data[3]);
                    ret[0] = new DateTime(1970, 1, 1);
                    if (utc <= 4102444800)          //2100-01-01
                    {
                        ret[0] = ret[0].AddSeconds(utc);
                    }
                    else
                    {
                        // A value past the limit is reported as MinValue instead of as a date.
                        ret[0] = DateTime.MinValue;
                    }

                    // The end time is read from bytes 4..7 in the same way; any bytes past the
                    // eighth are ignored.
                    utc = (UInt32)(_data[4] << 24 | _data[5] << 16 | _data[6] << 8 | _data[7]);
                    ret[1] = new DateTime(1970, 1, 1);
                    if (utc <= 4102444800)          //2100-01-01
                    {
                        ret[1] = ret[1].AddSeconds(utc);
                    }
                    else
                    {
                        ret[1] = DateTime.MinValue;
                    }
                }
            }
            catch (Exception)
            {
                ret[0] = DateTime.MinValue;
                ret[1] = DateTime.MinValue;
            }
            finally
            {
                if (ret[0] == DateTime.MinValue && ret[1] == DateTime.MinValue)
                {
                    ret[0] = DateTime.MinValue;
                    ret[1] = DateTime.MinValue;
                }
            }
            

            return ret;
        }

        /// <summary>
        /// 解析读取到的存储数据总条数
        /// </summary>
        /// <param name="_data">，接收到的数据</param>
        /// <returns>存储数据总条数</returns>
        public UInt32 ReturnLogDataSizeFDA(byte[] _data)
        {
            UInt32 ret = 0;

            // Fewer than 4 bytes give 0, the same as an empty log; bytes past the first four are
            // ignored.
            if(_data != null && _data.Length >= 4)
            {
                ret = (UInt32)(_data[0] << 24 | _data[1] << 16 | _data[2] << 8 | _data[3]);  // 返回大端字节序的数据： 如: 返回0x00000100 表示存储数据数量为 256 条
            }

            return ret;
        }

        /// <summary>
        /// 数据日志数据
        /// </summary>
        public struct LogData
        {
            /// <summary>
            /// 数据索引
            /// </summary>
            public UInt32 Index;
            /// <summary>
            /// PackNum, PackIndex and Num hold bytes 4, 5 and 6 of the response, copied unchanged.
            /// </summary>
            public byte PackNum;
            public byte PackIndex;
            public byte Num;
            public byte[] Data;
        }

        /// <summary>
        /// 解析读取到的存储数据
        /// </summary>
        /// <param name="_data">接收到的数据</param>
        /// <returns>数据缓冲数据区</returns>
        public LogData ReturnLogDataFDA(byte[] _data)
        {
            LogData ret;
            ret.Index = 0;
            ret.PackNum = 0;
            ret.PackIndex = 0;
            ret.Num = 0;
            ret.Data = Array.Empty<byte>();

            // Responses under 7 bytes return an all-zero result with empty Data rather than null;
            // exactly 7 bytes also gives empty Data.
            if (_data == null || _data.Length < 4 + 3)
            {
                return ret;
            }

            ret.Index = (UInt32)(_data[0] << 24 | _data[1] << 16 | _data[2] << 8 | _data[3]);  // 大端字节序
            ret.PackNum = _data[4];
            ret.PackIndex = _data[5];
            ret.Num = _data[6];
            ret.Data = new byte[_data.Length - 7];
            // Data is a copy of everything after the 7-byte prefix.
            Buffer.BlockCopy(_data, 7, ret.Data, 0, _data.Length - 7);


            return ret;
        }

        public class EventArgs
        {
            public double[] GoalTemperature = Array.Empty<double>();

            public EventArgs()
            { }
        }

        /// <summary>
        /// 处理应答，始终返回true
        /// </summary>
        /// <param name="_data">接收的数据</param>
        /// <returns>true</returns>
        public bool ResponeELDG(byte[] _data)
        {
            // The data is not read, so any input, including null, returns true.
            return true;
        }

        /// <summary>
        /// 返回密码功能是否使能的信息
        /// </summary>
        /// <param name="_data">数据：1：使能，其他：关闭</param>
        /// <returns>是否使能</returns>
        public bool ResponeResetPasswordFDA(byte[] _data)
        {
            bool ret = false;

            // Only a single byte equal to 1 gives true; longer data gives false even if it starts
            // with 1.
            if(_data != null && _data.Length == 1)
            {
                ret = (_data[0] == 1);
            }

            return ret;
        }

        /// <summary>
        /// 返回设备名称
        /// </summary>
        /// <param name="_data">原始数据</param>
        /// <returns>设备名称</returns>
        public string ReturnDeviceName(byte[] _data)
        {
            string ret = string.Empty;

            if(_data != null && _data.Length != 0)
            {
                // Encoding.ASCII turns bytes above 0x7F into '?'.
                ret = Encoding.ASCII.GetString(_data);
            }

            return ret;
        }

        /// <summary>
        /// 删除设备上的记录数据使能命令
        /// </summary>
        /// <param name="_data">延伸数据：0：操作失败；1：成功</param>
        /// <returns>是否成功</returns>
        public bool ResponeDeleteLogDataFDA(byte[] _data)
        {
            bool ret = false;

            if (_data != null && _data.Length != 0)
            {
                // Only the first byte is read, and extra bytes are ignored.
                if(_data[0] == 1)
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// 完成一个应答的添加
        /// </summary>
        /// <param name="_code">协议编码</param>
        /// <param name="_data">数据</param>
        /// <param name="_len">数据长度</param>
        /// <returns>是否添加成功</returns>
        public bool AddPack(GeneralProtocolData.Code _code, byte[]? _data = null, int _len = 0)
        {
            bool ret = false;
            int datalen = _len;
            SmallUnitFrame suf;

            // Unknow is refused and nothing is queued.
            if (_code != GeneralProtocolData.Code.Unknow)
            {
                suf.Code = _code;
                if (_data == null || _data.Length == 0)
                {
                    // Null or empty data becomes a single zero byte, so every queued sub-packet
                    // has at least one data byte and a length byte of at least 2.
                    suf.Data = new byte[1];
                }
                else
                {
                    // A _len of 0 means the whole array. A _len larger than the array makes
                    // Buffer.BlockCopy throw ArgumentException, and nothing is queued.
                    if(datalen == 0)
                    {
                        datalen = _data.Length;
                    }
                    suf.Data = new byte[datalen];
                    Buffer.BlockCopy(_data, 0, suf.Data, 0, datalen);
                }
                SendSUFs.Add(suf);
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// 完成一个应答的清除
        /// </summary>
        /// <returns>true</returns>
        public bool ClearPack()
        {
            // Drops queued commands without sending them.
            SendSUFs.Clear();
            return true;
        }

        /// <summary>
        /// 添加获取序列号
        /// </summary>
        /// <returns>是否添加成功</returns>
        public bool GetSerialNumberAdd2Pack()
        {
            bool ret = false;
            SmallUnitFrame suf;

            if (SendSUFs != null)
            {
                suf.Code = GeneralProtocolData.Code.GetSerialNumber;
                // Sends a single zero data byte, like the other query commands.
                suf.Data = new byte[1];
                SendSUFs.Add(suf);
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// 添加获取固件的版本信息
        /// </summary>
        /// <returns>是否添加成功</returns>
        public bool GetVersion()
        {
            bool ret = false;
            SmallUnitFrame suf;

            if (SendSUFs != null)
            {
                suf.Code = GeneralProtocolData.Code.GetVersion;
                suf.Data = new byte[1];
                SendSUFs.Add(suf);
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// 添加获取继续记录数据的时间范围
        /// </summary>
        /// <returns>true</returns>
        public bool GetLogTimeRangeAdd2Pack()
        {
            SmallUnitFrame suf;

            suf.Code = GeneralProtocolData.Code.GetLogTimeRange;
            suf.Data = new byte[1];
            suf.Data[0] = 0x00;
            SendSUFs.Add(suf);

            return true;
        }

        /// <summary>
        /// 添加设置一个时间范围的数据
        /// </summary>
        /// <param name="_start">开始时间</param>
        /// <param name="_end">结束时间</param>
        /// <returns>true</returns>
        public bool SetTimeRangeForLogDataAdd2Pack(DateTime _start, DateTime _end)
        {
            SmallUnitFrame suf;
            UInt32 utc;

            suf.Code = GeneralProtocolData.Code.SetTimeRangeForLogData;
            suf.Data = new byte[8];
            // Both times are seconds from 1970-01-01, truncated to whole seconds and sent high
            // byte first, which is the layout ReturnLogTimeRangeFDA reads back. The DateTime is
            // used as given, with no time zone conversion.
            utc = (UInt32)(_start.Subtract(new DateTime(1970, 01, 01)).TotalSeconds);
            suf.Data[0] = (byte)((utc & 0xFF000000) >> 24);                  // 发送大端字节序的时间数据
            suf.Data[1] = (byte)((utc & 0x00FF0000) >> 16);
            suf.Data[2] = (byte)((utc & 0x0000FF00) >> 8);
            suf.Data[3] = (byte)((utc & 0x000000FF));
            utc = (UInt32)(_end.Subtract(new DateTime(1970, 01, 01)).TotalSeconds);
            suf.Data[4] = (byte)((utc & 0xFF000000) >> 24);                  // 发送大端字节序的时间数据
            suf.Data[5] = (byte)((utc & 0x00FF0000) >> 16);
            suf.Data[6] = (byte)((utc & 0x0000FF00) >> 8);
            suf.Data[7] = (byte)((utc & 0x000000FF));
            SendSUFs.Add(suf);

            return true;
        }

        /// <summary>
        /// 添加读取从指定索引开始向后读取记录数据，共读取num条
        /// </summary>
        /// <param name="_index">索引</param>
        /// <param name="_num">数量</param>
        /// <returns>true</returns>
        public bool GetNextLogDataAdd2Pack(UInt32 _index,byte _num)
        {
            SmallUnitFrame suf;

            suf.Code = GeneralProtocolData.Code.GetNextLogData;
            suf.Data = new byte[5];
            // Four bytes of start index, big-endian, followed by one byte for how many records to
            // read, so a request asks for at most 255.
            suf.Data[0] = (byte)((_index & 0xFF000000) >> 24);      // 发送大端字节序的索引
            suf.Data[1] = (byte)((_index & 0x00FF0000) >> 16);
            suf.Data[2] = (byte)((_index & 0x0000FF00) >> 8);
            suf.Data[3] = (byte)((_index & 0x000000FF));
            suf.Data[4] = _num;
            SendSUFs.Add(suf);

            return true;
        }

        /// <summary>
        /// 添加在数据收发过程中最后一条命令
        /// </summary>
        /// <returns>true</returns>
        public bool SetEndLogDataReadAdd2Pack()
        {
            SmallUnitFrame suf;

            suf.Code = GeneralProtocolData.Code.SetEndLogDataRead;
            suf.Data = new byte[1];
            suf.Data[0] = 0x01;
            SendSUFs.Add(suf);

            return true;
        }

        /// <summary>
        /// 完成系统初始化命令
        /// </summary>
        public void InitialSystem()
        {
            SmallUnitFrame data;
            
            data.Code = GeneralProtocolData.Code.InitialSystem;
            data.Data = new byte[] { 0x20, 0x22, 0x09, 0x30 };
            // Like the other queueing methods this only appends; nothing is sent until
            // GetPackResult builds the payload.
            SendSUFs.Add(data);
        }

        /// <summary>
        /// 获取设备哦名称
        /// </summary>
        public void GetDeviceName()
        {
            SmallUnitFrame data;

            data.Code = GeneralProtocolData.Code.GetDeviceName;
            data.Data = new byte[] { 0x00 };
            SendSUFs.Add(data);
        }

        /// <summary>
        /// 延伸协议，密码重置
        /// </summary>
        public void ResetPassword()
        {
            SmallUnitFrame data;

            data.Code = GeneralProtocolData.Code.ResetPassword;
            data.Data = new byte[] { 0x20, 0x18, 0x06, 0x20 };
            SendSUFs.Add(data);
        }

        /// <summary>
        /// 延伸协议，删除数据记录
        /// </summary>
        public void DeleteLogData()
        {
            SmallUnitFrame data;

            data.Code = GeneralProtocolData.Code.DeleteLogData;
            data.Data = new byte[] { 0x20, 0x18, 0x20, 0x22 };
            SendSUFs.Add(data);
        }

        /// <summary>
        /// 获取完成打包的命令
        /// </summary>
        /// <returns>打包好的命令</returns>
        public byte[]? GetPackResult()
        {
            byte[]? ret = null;
            int len = 0;
            byte count;
            int pos;

            if (SendSUFs.Count != 0)
            {
                /////////////////////计算当前需要的占用长度//////////////
                count = 0;
                // Size is 2 header bytes plus, for each sub-packet, 2 bytes and its data. One
                // queued GetDeviceName gives 2 + 1 + 1 + 1 = 5 bytes: {0x03, 0x01, 0x02, code,
                // 0x00}.
                len = 1 + 1;        //包类型（1字节）+发送组合命令个数（1字节）
                foreach (var s in SendSUFs)
                {
                    len += 1 + 1 + s.Data.Length;   //子命令长度信息（1字节）+子命令编码（1字节）+子命令实际长度
                    count++;                        //记录子命令个数
                }
                ret = new byte[len];
                ////////////////////////数据打包///////////////////
                ret[0] = 0x03;          //包类型
                // The count byte is taken from the list directly; the loop counter above holds the
                // same value.
                ret[1] = (byte)SendSUFs.Count;  //子命令个数
                pos = 0;
                foreach(var s in SendSUFs)
                {
                    // The length byte counts the code plus the data, matching what Unpack expects
                    // on the receiving side.
                    ret[2 + pos] = (byte)(s.Data.Length + 1);           //子命令的长度，加上编码的一个字节
                    ret[3 + pos] = (byte)s.Code;                        //子数据包的编码
                    Buffer.BlockCopy(s.Data,0,ret,4 + pos,s.Data.Length);//子包数据
                    pos += 1 + 1 + s.Data.Length;                       //计算下一个子包的偏移位置
                }
                // The queue is emptied, so each queued command goes into exactly one payload; with
                // an empty queue the result is null.
                SendSUFs.Clear();
            }

            return ret;
        }
    }
}
