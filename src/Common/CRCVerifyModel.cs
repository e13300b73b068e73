namespace LogReader.Common
{
    /// <summary>
    /// CRC校验
    /// </summary>
    internal static class CRCVerifyModel
    {
        /// <summary>
        /// Modbus CRC-16: start 0xFFFF, reflected polynomial 0xA001; "123456789" gives 0x4B37.
        /// </summary>
        public static ushort calModbusCRC16(byte[] _data)
        {
            ushort crc = 0xFFFF;
            foreach (var b in _data)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 0x0001) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
