/*
 * Frames byte payloads into packets and recovers them from a byte stream, using one of four
 * layouts chosen by the constructor. Every layout starts with a 2-byte head, a 2-byte big-endian
 * payload length and a 1-byte sum of those two length bytes, followed by the payload. After the
 * payload comes nothing, a 2-byte tail, a 1-byte payload sum, or a 2-byte CRC plus the tail. Pack
 * builds one whole packet per call and keeps no state. Unpack appends each received chunk to a
 * growing receive cache, scans from Offset for a valid packet, returns at most one payload per
 * call and compacts the cache so unread bytes start at index 0; Reset clears that cache before a
 * new stream.
 */
using LogReader.Common;
using System;

namespace LogReader.Models
{
    /// <summary>
    /// 数据封包处理类
    /// 定义内部的解包模式
    /// </summary>
    internal class DataPack
    {
        /// <summary>
        /// 数据包格式枚举
        /// </summary>
        private enum Model
        {
            None,/// 空
            Format2_0,/// 格式2.0：<包头/2字节><数据长度/2字节><校验和/1字节><数据内容>
            Format2_2,/// 格式2.2：<包头/2字节><数据长度/2字节><校验和/1字节><数据内容><包尾/2字节>
            Format2_x,/// 格式2.x：<包头/2字节><数据长度/2字节><校验和/1字节><数据内容><数据加和/1字节>
            Format2_crc_2/// 格式2.crc：<包头/2字节><数据长度/2字节><校验和/1字节><数据内容><crc16/2字节><包尾/2字节>
        }

        /// <summary>
        /// 当前的数据包格式
        /// </summary>
        private Model PackModel;
        /// <summary>
        /// 包头标记
        /// </summary>
        private byte[] HeadFlag;
        /// <summary>
        /// 包尾标记
        /// </summary>
        private byte[] EndFlag;
        /// <summary>
        /// 缓冲区偏移量
        /// </summary>
        private int Offset;
        /// <summary>
        /// 包头固定长度：5
        /// 包头由2字节包头+2字节数据长度+1字节校验和组成，没有数据包则长度为0
        /// </summary>
        public static readonly byte HeadInfoLen = 5;
        /// <summary>
        /// 包尾长度：0、1、2或4
        /// 由数据包格式决定，没有包尾则长度为0
        /// </summary>
        public byte EndInfoLen = 1;
        /// <summary>
        /// 接受缓冲区
        /// </summary>
        private byte[]? RecvCache;
        /// <summary>
        /// 缓冲区有效数据长度
        /// </summary>
        private int CachePos;
        /// <summary>
        /// Starting size of the receive cache. Unpack grows the cache when a chunk does not fit,
        /// and after taking a packet it shrinks the cache back to this size if the leftover fits.
        /// </summary>
        private const int DefaultCacheLen = 1024 * 4;

        /// <summary>
        /// Tailed formats: both flags must be exactly two bytes, otherwise the model is None and
        /// Pack and Unpack then return null for any input. With _crc the trailer is 4 bytes (2 CRC
        /// bytes, then the 2-byte tail); without it, only the 2-byte tail.
        /// </summary>
        public DataPack(byte[] _head, byte[] _end, bool _crc = false)
        {
            if (_head == null || _end == null || _head.Length != 2 || _end.Length != 2)
            {
                PackModel = Model.None;
                return;
            }
            if (_crc)
            {
                PackModel = Model.Format2_crc_2;
                EndInfoLen = 4;
            }
            else
            {
                PackModel = Model.Format2_2;
                EndInfoLen = 2;
            }
            HeadFlag = _head;
            EndFlag = _end;
        }

        /// <summary>
        /// Head-only formats: the trailer is either empty or a single payload-sum byte, and EndFlag
        /// is left unset. A head that is not exactly two bytes gives model None.
        /// </summary>
        public DataPack(byte[] _head, bool _checksum = false)
        {
            if(_head == null || _head.Length != 2)
            {
                PackModel = Model.None;
                return;
            }
            if (!_checksum)
            {
                PackModel = Model.Format2_0;
                HeadFlag = _head;
                EndInfoLen = 0;
            }
            else if(_checksum)
            {
                PackModel = Model.Format2_x;
                HeadFlag = _head;
                EndInfoLen = 1;
            }
        }

        /// <summary>
        /// Copies only the format settings. The flag arrays are shared by reference with _dp, while
        /// the receive cache, Offset and CachePos start empty, so the copy unpacks independently of
        /// the original.
        /// </summary>
        public DataPack(DataPack _dp)
        {
            PackModel = _dp.PackModel;
            HeadFlag = _dp.HeadFlag;
            EndFlag = _dp.EndFlag;
            EndInfoLen = _dp.EndInfoLen;
        }

        /// <summary>
        /// 完成数据的打包添加头，数据长度，校验和，crc,结束标识等
        /// </summary>
        /// <param name="_srcdata">原始数据</param>
        /// <returns>打包后的完整数据</returns>
        public byte[]? Pack(byte[]? _srcdata)
        {
            byte[]? ret = null;
            int count = 0;

            if (PackModel != Model.None)
            {
                if (_srcdata != null && _srcdata.Length != 0)
                {
                    // Total size is payload + 5 header bytes + trailer. Example: a 3-byte payload
                    // in Format2_2 gives 3 + 5 + 2 = 10 bytes, with the payload at 5..7 and the
                    // tail at 8..9.
                    count = _srcdata.Length + HeadInfoLen + EndInfoLen;
                    ret = new byte[count];
                    if (HeadFlag == null || HeadFlag.Length != 2)
                    {
                        HeadFlag = new byte[2];
                    }
                    // Head-only formats never set EndFlag, so it is filled with zero bytes here;
                    // only the tailed formats copy it into the packet.
                    if(EndFlag == null || EndFlag.Length != 2)
                    {
                        EndFlag = new byte[2];
                    }
                    Buffer.BlockCopy(HeadFlag, 0, ret, 0, 2);           //包头
                    ret[2] = (byte)(_srcdata.Length >> 8);              //数据长度的高8位
                    ret[3] = (byte)(_srcdata.Length & 0xFF);            //数据长度的低8位
                    // The checksum covers only the two length bytes, wrapped to one byte. For a
                    // 300-byte payload the length bytes are 0x01 and 0x2C, so the checksum is
                    // 0x2D. Unpack checks the same sum.
                    ret[4] = (byte)(ret[2] + ret[3]);                   //校验和
                    Buffer.BlockCopy(_srcdata, 0, ret, HeadInfoLen, _srcdata.Length);//数据内容

                    switch(PackModel)
                    {
                        case Model.Format2_0:   ////////////////////////////无包尾模式////////////
                            break;

                        case Model.Format2_crc_2:   ////////////////////////////有CRC模式////////////
                            // The CRC is computed over the payload only and written high byte
                            // first into the two bytes before the tail, at count-4 and count-3.
                            ushort crc = CRCVerifyModel.calModbusCRC16(_srcdata);
                            ret[count - EndInfoLen] = (byte)(crc >> 8);      //CRC
                            ret[count - EndInfoLen + 1] = (byte)(crc & 0xFF);//CRC
                            Buffer.BlockCopy(EndFlag, 0, ret, count - EndInfoLen + 2, 2);       //包尾
                            break;

                        case Model.Format2_2:   ////////////////////////////有包尾模式////////////
                            Buffer.BlockCopy(EndFlag, 0, ret, count - EndInfoLen, 2);           //包尾
                            break;
                        
                        case Model.Format2_x:  ////////////////////////////自定义格式
                            // The last byte is the sum of all payload bytes modulo 256, since byte
                            // addition wraps; {0x10, 0xF5} gives 0x05.
                            ret[ret.Length-1] = 0;
                            foreach (var item in _srcdata)
                            {
                                ret[ret.Length-1] += item;
                            }
                            break;

                        default:
                            ret = null;
                            break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// 解包前调用，清除上下文无关的历史数据
        /// </summary>
        public void Reset()
        {
            // Drops any partly received packet and replaces the cache with a fresh default-size
            // buffer, so bytes from an earlier stream cannot join the next one.
            Offset = 0;
            RecvCache = new byte[DefaultCacheLen];
            CachePos = 0;
        }

        /// <summary>
        /// 从接收到的数据中找出一个数据包
        /// </summary>
        /// <param name="_newdata">新接到的数据</param>
        /// <returns>解出来的数据</returns>
        public byte[]? Unpack(byte[]? _newdata)
        {
            // A null chunk passes length 0, which skips the append step and only scans data
            // already cached.
            return Unpack(_newdata, (_newdata != null) ? _newdata.Length : 0);
        }

        /// <summary>
        /// 从接收到的数据中找出一个数据包
        /// </summary>
        /// <param name="_newdata">新接到的数据</param>
        /// <param name="_length">新接到的数据长度</param>
        /// <returns>解出来的数据</returns>
        public byte[]? Unpack(byte[]? _newdata, int _length)
        {
            byte[]? ret = null;
            int count = 0;
            int restlen = 0;
            int datalen = 0;
            byte[]? tempdata;
            ushort crcCode = 0;

            if (PackModel != Model.None && HeadFlag != null && HeadFlag.Length == 2)
            {
                // The cache is created on first use, so calling Reset before the first Unpack is
                // not required.
                if (RecvCache == null)
                {
                    RecvCache = new byte[DefaultCacheLen];
                }
                //保证包头和包尾标记存在
                if (HeadFlag == null || HeadFlag.Length != 2)
                {
                    HeadFlag = new byte[2];
                }
                if (EndFlag == null || EndFlag.Length != 2)
                {
                    EndFlag = new byte[2];
                }
                if (_newdata != null && _length > 0)       //基本判断空和长度为0
                {
                    //缓冲池没有足够空间
                    if (_length > RecvCache.Length - CachePos)
                    {
                        // The cache grows to the exact need plus 1000 spare bytes and keeps the
                        // valid prefix. Example: with 4000 bytes held in a 4096-byte cache and a
                        // 200-byte chunk arriving, the new size is 5200.
                        tempdata = new byte[CachePos + _length + 1000];
                        Buffer.BlockCopy(RecvCache, 0, tempdata, 0, CachePos);
                        RecvCache = tempdata;
                    }

                    Buffer.BlockCopy(_newdata, 0, RecvCache, CachePos, _length);
                    CachePos += _length;                                //记录缓冲池的有效数据长度
                }

                // Each pass ends in one of three ways: it returns one packet, it waits for more
                // data with the partial packet moved to index 0, or it moves Offset past a
                // rejected head byte and tries again.
                while (Offset < CachePos) //缓冲池的有效数据长度大于0的时候
                {
                    count = Array.IndexOf<byte>(RecvCache, HeadFlag[0], Offset, CachePos - Offset);//从Offset开始寻找缓冲池中的第一个包头
                    if(count < 0)//缓冲池的有效长度中没有数据包头则丢弃数据
                    {
                        // No first head byte from Offset on: every cached byte is thrown away and
                        // the cache resets to its default size.
                        RecvCache = new byte[DefaultCacheLen];
                        CachePos = 0;
                        Offset = 0;
                        break;
                    }
                    //判断第二个位置是否能找到包头标记
                    // A first head byte at the end of the data is kept below until more arrives.
                    if (count + 1 < CachePos && RecvCache[count + 1] != HeadFlag[1])
                    {
                        // Only the byte after the candidate is rejected, so a real head starting
                        // at count+1 is still found on the next pass.
                        Offset = count + 1;
                        continue;
                    }
                    restlen = CachePos - count;                       //从缓冲池获取可读数据长度
                    //长度判断包头+包尾
                    if (restlen < HeadInfoLen + EndInfoLen)            //剩余长度
                    {
                        // Too few bytes for even the header and trailer: the bytes from the
                        // candidate head on are moved to the front and kept for the next call, and
                        // bytes before it are dropped.
                        Buffer.BlockCopy(RecvCache, count, RecvCache, 0, restlen);    //将包头开始的剩余数据移到缓冲池起始位置
                        CachePos = restlen;                           //剩余长度
                        Offset = 0;
                        break;
                    }
                    // Big-endian payload length, from 0 to 65535.
                    datalen = RecvCache[count + 2] << 8 | RecvCache[count + 3]; //取出数据标记的数据长度
                    //校验和判断
                    if ((byte)(RecvCache[count + 2] + RecvCache[count + 3]) != RecvCache[count + 4])
                    {
                        // A failed length checksum marks a false head, so scanning resumes one
                        // byte later.
                        Offset = count + 1;
                        continue;
                    }
                    //长度判断
                    if (restlen < datalen + (HeadInfoLen + EndInfoLen))//剩余长度
                    {
                        // The length is plausible but the payload and trailer have not all
                        // arrived; the bytes from the head on are kept and the call waits for more
                        // data.
                        Buffer.BlockCopy(RecvCache, count, RecvCache, 0, restlen);    //将包头开始的剩余数据移到缓冲池起始位置
                        CachePos = restlen;                           //剩余长度
                        Offset = 0;
                        break;
                    }

                    switch (PackModel)
                    {
                        case Model.Format2_2:   ////////////////////////////有包尾模式////////////
                            // The tail must follow the payload directly, at count + 5 + datalen.
                            if (RecvCache[count + HeadInfoLen + datalen] != EndFlag[0] || RecvCache[count + HeadInfoLen + datalen + 1] != EndFlag[1])
                            {
                                Offset = count + 1;
                                continue;
                            }
                            break;

                        case Model.Format2_crc_2:   ////////////////////////////有CRC模式////////////
                            // In the CRC format the tail is the last two trailer bytes, and the
                            // CRC is the two bytes before it, right after the payload.
                            if (RecvCache[count + HeadInfoLen + datalen + EndInfoLen - 2] != EndFlag[0] || RecvCache[count + HeadInfoLen + datalen + EndInfoLen - 1] != EndFlag[1])
                            {
                                Offset = count + 1;
                                continue;
                            }

                            //数据包的实际数据单独做CRC校验
                            byte[] tempPackage = new byte[datalen];
                            Buffer.BlockCopy(RecvCache, count + HeadInfoLen, tempPackage, 0, datalen);
                            ushort cacuCRC = CRCVerifyModel.calModbusCRC16(tempPackage);
                            crcCode = (ushort)(RecvCache[count + HeadInfoLen + datalen] << 8 | RecvCache[count + HeadInfoLen + datalen + 1]); // CRC校验码应紧贴数据包
                            if(crcCode != cacuCRC)
                            {
                                Offset = count + 1;
                                continue;
                            }
                            break;
                        
                        case Model.Format2_x:
                            // 自定义协议时对加和判断数据是否正确
                            byte Sum = 0;
                            for(int tempi=0;tempi< datalen;tempi++)
                            {
                                Sum += RecvCache[count + HeadInfoLen + tempi];
                            }
                            // The sum byte sits right after the payload, and both sides sum modulo
                            // 256.
                            if(Sum != RecvCache[count + datalen + HeadInfoLen])
                            {
                                Offset = count + 1;
                                continue;
                            }
                            break;

                        // Format2_0 has no trailer, so there is nothing more to check.
                        default:
                            break;
                    }

                    ret = new byte[datalen]; //新数据包
                    Buffer.BlockCopy(RecvCache, count + HeadInfoLen, ret, 0, datalen);  //剪去头尾取出数据包
                    // Offset becomes the index just past the packet. The remaining bytes are then
                    // shifted to index 0 and Offset is reset, so the next call starts at the
                    // front.
                    Offset = count + HeadInfoLen + EndInfoLen + datalen;    //抛弃数据包，偏移
                    count = CachePos - Offset;              //计算剩余数据长度               
                    Buffer.BlockCopy(RecvCache, Offset, RecvCache, 0, count);    //将未读取的数据偏移0
                    CachePos -= Offset;                         //更新缓冲池的地址
                    Offset = 0;                                 //初始化偏移地址
                    // After a large packet, a grown cache is replaced by a default-size one when
                    // the leftover fits, so memory does not stay at its peak.
                    if (CachePos < DefaultCacheLen && RecvCache.Length > DefaultCacheLen) //重置缓冲池为默认
                    {
                        tempdata = new byte[DefaultCacheLen];
                        Buffer.BlockCopy(RecvCache, 0, tempdata, 0, CachePos);
                        RecvCache = tempdata;
                    }
                    // Only one payload is returned per call, even if more whole packets are
                    // cached. Callers drain the rest by calling again, for example with null.
                    break; //每次只取一个数据包
                }
            }

            return ret;
        }
    }
}
