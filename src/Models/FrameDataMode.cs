using System;
using System.Collections.Generic;
using System.Linq;

namespace LogReader.Models
{
    /// <summary>
    /// 帧数据模型协议
    /// 协议格式：包头（2个字节）+ 数据长度（1个字节）+ 数据内容 + CRC校验（2个字节）+ 包尾（2个字节）
    /// 各格式字段的含义：
    /// 包头：'0xee5a'
    /// 数据长度：1个字节，数据的实际长度不包先包头和数据长度本身
    /// 数据内容：具体数据
    /// CRC校验：2个字节的16位校验和
    /// 包尾：终止于'0x7077'
    /// 数据交互方式：一问一答 
    /// </summary>
    internal class FrameDataMode
    {
        /// <summary>
        /// 分类标记（FrameHead）特征字符
        /// </summary>
        private readonly byte HeadFlag_H = 0xee;
        private readonly byte HeadFlag_L = 0x5a;
        /// <summary>
        /// 分类标记（包尾：FrameEnd）特征字符
        /// </summary>
        private readonly byte EndFlag_H = 0x70;
        private readonly byte EndFlag_L = 0x77;

        /// <summary>
        /// FrameHead特征字符的16位形式
        /// </summary>
        private readonly ushort HeadFlag = 0xEE5A;
        /// <summary>
        /// FrameEnd特征字符的16位形式
        /// </summary>
        private readonly ushort EndFlag = 0x7077;

        /// <summary>
        /// CRC16半字节查表
        /// </summary>
        private readonly ushort[] CRC16CheckList = new ushort[]
        {
            0x0000, 0xCC01, 0xD801, 0x1400, 0xF001, 0x3C00, 0x2800, 0xE401,
            0xA001, 0x6C00, 0x7800, 0xB401, 0x5000, 0x9C01, 0x8801, 0x4400
        };

        /// <summary>
        /// 完成数据内容的CRC16计算方法
        /// </summary>
        private ushort CRC16Calculate(byte[] _data)
        {
            // Starts from 0 and folds each byte in as two 4-bit table steps, low nibble first.
            // Null or empty input returns 0.
            ushort ret = 0;

            if (_data != null)
            {
                foreach (var s in _data)
                {
                    ret = (ushort)(CRC16CheckList[(s ^ ret) & 0x0f] ^ (ret >> 4));
                    ret = (ushort)(CRC16CheckList[((s >> 4) ^ ret) & 0x0f] ^ (ret >> 4));
                }

            }
        
            return ret;
        }

        /// <summary>
        /// 完成数据的组包
        /// </summary>
        /// <param name="_data">原始数据</param>
        /// <returns>协议后的数据包，失败返回null</returns>
        public byte[]? format(byte[] _data)
        {
            // The length field is one byte, so payloads over 255 bytes wrap in the header. Null or
            // empty input returns null.
            byte[]? ret = null;
            ushort crc16 = 0;
            int pos = 0;

            if(_data != null && _data.Length != 0)
            {
                //(头+数据长度信息+数据+CRC16+尾)
                ret = new byte[_data.Length + 7];
                ret[0] = HeadFlag_H;
                ret[1] = HeadFlag_L;
                ret[2] = (byte)_data.Count();
                Buffer.BlockCopy(_data, 0, ret, 3, _data.Length);

                // The CRC covers the payload only and is stored high byte first.
                crc16 = CRC16Calculate(_data);
                pos = _data.Length + 3;
                ret[pos++] = (byte)(crc16 >> 8);
                ret[pos++] = (byte)(crc16 & 0xff);

                ret[pos++] = EndFlag_H;
                ret[pos++] = EndFlag_L;
            }
            return ret;
        }

        /// <summary>
        /// 完成数据包的合法性检查
        /// </summary>
        /// <param name="_srcdata">原始数据</param>
        /// <returns>解出来的数据包列表，共可能有多个数据包</returns>
        private byte[]? InData;
        /// <summary>
        /// InData and InPos persist across calls, so a packet split over several chunks is
        /// completed by later calls.
        /// </summary>
        private int InPos;
        /// <summary>
        /// Bytes at the end of a chunk that cannot be read yet (a head without its length byte, or
        /// part of the CRC and tail); the next call reads them before its own chunk.
        /// </summary>
        private byte[]? InRest;
        public List<byte[]> checkFormat(byte[] _srcdata)
        {
            List<byte[]> ret = new List<byte[]>();
            int pos1 = 0;
            int pos2 = 0;
            int len = 0;
            ushort crc = 0;

            if (InRest != null && _srcdata != null)
            {
                _srcdata = InRest.Concat(_srcdata).ToArray();
                InRest = null;
            }
            if (_srcdata != null && _srcdata.Length > 0)
            {
                //按数据包解，存在多个数据包
                while(pos1 < _srcdata.Length)
                {
                    pos2 = 0;
                    len = 0;
                    if (InData == null || InData.Length == 0)
                    {
                        //查找包头
                        while (pos1 < _srcdata.Length - 1)
                        {
                            if(_srcdata[pos1] == HeadFlag_H && _srcdata[pos1+1] == HeadFlag_L)
                            {
                                break;
                            }
                            pos1++;
                        }
                        // No head was found, or the length byte has not arrived yet: the last one or
                        // two bytes, which may begin a head, are kept for the next call.
                        if (pos1 + 2 >= _srcdata.Length)
                        {
                            InRest = _srcdata.Skip(pos1).ToArray();
                            break;
                        }
                        //偏移包头，和长度信息
                        pos1 += 3;
                        // The length byte sits right after the head, and pos1 now points at the
                        // first payload byte.
                        InData = new byte[_srcdata[pos1 - 1]];
                        InPos = 0;
                    }
                    if ((_srcdata.Length - pos1) >= (InData.Length - InPos + 4))    //数据包存在数据+CRC+包尾
                    {
                        // pos2 points at the first tail byte, just past the two CRC bytes.
                        pos2 = InData.Length - InPos + pos1 + 2;
                        //检查协议包的结尾，不符合协议时丢弃数据
                        if (_srcdata[pos2] != EndFlag_H || _srcdata[pos2 + 1] != EndFlag_L)
                        {
                            // A wrong tail discards the partial packet and the rest of this chunk.
                            InData = null;
                            InPos = 0;
                            break;
                        }
                        crc = (ushort)((_srcdata[pos2 - 2] << 8) & 0xff00 | _srcdata[pos2 - 1]);
                        pos2 = 4;                           //标记数据包完整
                        len = InData.Length - InPos;        //剩余的数据长度
                    }
                    else                                    //数据包不存在符合协议的结尾（数据+CRC+包尾）
                    {
                        // Only part of the packet is here: copy what has arrived and keep it in
                        // InData for the next call. Once the payload is whole, the part of the CRC
                        // and tail that has arrived is kept in InRest.
                        len = Math.Min(_srcdata.Length - pos1, InData.Length - InPos);
                        if (len <= 0)
                        {
                            InRest = _srcdata.Skip(pos1).ToArray();
                            break;
                        }
                    }

                    Buffer.BlockCopy(_srcdata, pos1, InData, InPos, len);
                    InPos += len;
                    pos1 += len;

                    if(pos2 == 4)//数据包完整，启用CRC校验
                    {
                        // A packet whose CRC does not match is dropped without any report; only
                        // packets that pass are returned.
                        if(CRC16Calculate(InData) == crc)
                        {
                            byte[] b = new byte[InData.Length];
                            InData.CopyTo(b, 0);
                            ret.Add(b);
                        }
                        InData = null;
                        InPos = 0;
                        // Skips the CRC and the tail to reach where the next head can start.
                        pos1 += 4;                     //一个数据包处理完成，下一个数据包
                    }
                }
            }

            return ret;
        }
    }
}
