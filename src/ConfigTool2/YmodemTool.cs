using ConfigTool2.Properties;
using MyTool;
using Newtonsoft.Json;
using System.IO;
using System.Text;

namespace ConfigTool2
{
    /// <summary>
    /// Builds a YMODEM header packet with the same CRC as Ymodem.frameCRC16.
    /// </summary>
    class YmodemTool
    {
        const byte SOH = 0x01;
        const byte STX = 0x02;
        const byte EOT = 0x04;
        const byte ACK = 0x06;
        const byte NAK = 0x15;

        byte pkgIndex=0;

        public YmodemTool() { 
        }

        public bool IsStartFlag(char c)
        {
            return c == 'C' || c == 'c';
        }

        /// <summary>
        /// CRC16，多项式0x1021，初始值为0，校验值写入数组末尾两字节，高字节在前
        /// </summary>
        /// <param name="yData">帧数据，前3字节为帧头，末尾2字节存放校验值</param>
        /// <returns>写入校验值后的帧数据</returns>
        private byte[] frameCRC16(byte[] yData)
        {
            int m_nLen = yData.Length;
            if (m_nLen > 0)
            {
                ushort _rCRC_16 = 0x0000;
                for (int i = 3; i < (m_nLen - 2); i++)
                {
                    _rCRC_16 = (ushort)(_rCRC_16 ^ (yData[i] << 8));
                    for (int j = 0; j < 8; j++)
                    {
                        _rCRC_16 = (((_rCRC_16 & 0x8000) != 0) ? (ushort)((_rCRC_16 << 1) ^ 0x1021) : (ushort)(_rCRC_16 << 1));

                    }
                }
                byte ACRC_Hight = (byte)((_rCRC_16 & 0xFF00) >> 8);       //CRC校验H字节，高八位
                byte ACRC_Low = (byte)(_rCRC_16 & 0x00FF);               //CRC校验L子节，低八位
                yData[m_nLen - 1] = ACRC_Low;
                yData[m_nLen - 2] = ACRC_Hight;
                return yData;
            }
            else return new byte[2];
        }


        /// <summary>
        /// pkgIndex is never changed, so the header always carries block number 0 with complement
        /// 0xFF; the file name without its folder plus the decimal size must fit in 128 bytes.
        /// </summary>
        public byte[] CreateFirstFrame(string filename,int size) {
            int offset = 0;
            byte[] firstPkg = new byte[133];
            byte[] name = Encoding.Default.GetBytes(Path.GetFileName(filename));
            firstPkg[offset++] = SOH;
            firstPkg[offset++] = pkgIndex;
            firstPkg[offset++] = (byte)~pkgIndex;

            for (int i = 0; i < name.Length; i++) {
                firstPkg[offset++] = name[i];
            }
            firstPkg[offset++] = 0x00;

            char[] charArr = size.ToString().ToCharArray();
            for (int i = 0; i < charArr.Length; i++)
            {
                firstPkg[offset++] = (byte)charArr[i];
            }
            firstPkg[offset++] = 0x00;
            return frameCRC16(firstPkg);
        }
    }
}
