using ConfigTool2.Properties;
using MyTool;
using Newtonsoft.Json;

namespace ConfigTool2
{
    /// <summary>
    /// Builds a YMODEM header packet with a CRC in reverse-polynomial form. This is not the CRC
    /// that Ymodem.frameCRC16 writes.
    /// </summary>
    class YmodemTool
    {
        const byte SOH = 0x01;
        const byte STX = 0x02;
        const byte EOT = 0x04;
        const byte ACK = 0x06;
        const byte NAK = 0x15;

        byte index1=0;

        public YmodemTool() { 
        }

        public bool IsStartFlag(char c)
        {
            return c == 'C' || c == 'c';
        }

        /// <summary>
        /// CRC16，多项式0xA001（反向），初始值为0xFFFF，校验值写入数组末尾两字节，低字节在前
        /// </summary>
        /// <param name="yData">帧数据，前3字节为帧头，末尾2字节存放校验值</param>
        /// <returns>写入校验值后的帧数据</returns>
        private byte[] frameCRC16(byte[] yData)
        {
            int m_nLen = yData.Length;
            if (m_nLen > 0)
            {
                ushort _rCRC_16 = 0xFFFF; //初始值应该是0xffff
                for (int i = 3; i < (m_nLen - 2); i++)
                {
                    _rCRC_16 = (ushort)(_rCRC_16 ^ yData[i]);
                    for (int j = 0; j < 8; j++)
                    {
                        _rCRC_16 = (((_rCRC_16 & 0x0001) != 0) ? (ushort)((_rCRC_16 >> 1) ^ 0xA001) : (ushort)(_rCRC_16 >> 1));

                    }
                }
                byte ACRC_Hight = (byte)((_rCRC_16 & 0xFF00) >> 8);       //CRC校验H字节，高八位
                byte ACRC_Low = (byte)(_rCRC_16 & 0x00FF);               //CRC校验L子节，低八位
                yData[m_nLen - 2] = ACRC_Low;
                yData[m_nLen - 1] = ACRC_Hight;
                return yData;
            }
            else return new byte[2];
        }


        /// <summary>
        /// index1 is never changed, so the header always carries block number 0 with complement
        /// 0xFF; name plus hex size must fit in 128 bytes.
        /// </summary>
        public byte[] CreateFirstFrame(string filename,int size) {
            int offset = 0;
            byte[] firstPkg = new byte[133];
            char[] charArr = filename.ToCharArray();
            firstPkg[offset++] = (byte)SOH;
            firstPkg[offset++] = (byte)index1;
            firstPkg[offset++] = (byte)~index1;

            for (int i = 0; i < filename.Length; i++) {
                firstPkg[offset++] = (byte)charArr[i];
            }
            firstPkg[offset++] = 0x00;

            charArr = size.ToString("x").ToCharArray();
            for (int i = 0; i < charArr.Length; i++)
            {
                firstPkg[offset++] = (byte)charArr[i];
            }
            firstPkg[offset++] = 0x00;
            return frameCRC16(firstPkg);
        }
    }
}
