/*
 * Sends a file over a serial port as packets that each start with 0x01, an index byte and its
 * complement. GetFirstPackage builds a 133-byte packet holding the file name and size, and
 * frameCRC16 fills its last two bytes with a checksum. SendFile writes that packet, then the file
 * contents in 128-byte slices, and waits for a single 0x06 byte after each one. The caller must
 * pass in a port that is already open and configured.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.IO;

namespace YMODEM
{
    public class YModem2
    {
        /// <summary>
        /// SerialPort object
        /// </summary>
        private SerialPort serialPort;
        /// <summary>
        /// pack index
        /// </summary>
        private byte pkgIndex = 0x00;
        /// <summary>
        /// construct YModem use serial port
        /// </summary>
        /// <param name="serialPort">SerialPort object</param>
        public YModem2(SerialPort serialPort)
        {
            this.serialPort = serialPort;
        }
        /// <summary>
        /// Calc CRC16
        /// </summary>
        /// <param name="yData">bytes</param>
        /// <returns></returns>
        private byte[] frameCRC16(byte[] yData)
        {
            int len = yData.Length;
            if (len > 0)
            {
                UInt16 ret = 0xFFFF;
                byte CRC_High, CRC_Low;
                // Skips the three framing bytes and the two trailing checksum slots, so for a
                // 133-byte packet only the 128 data bytes are summed.
                for (int i = 3; i < (len - 2); i++)
                {
                    ret ^= yData[i];
                    for (int j = 0; j < 8; j++)
                    {
                        // This is a bit-by-bit reflected CRC with polynomial 0xA001 and start
                        // value 0xFFFF, and each byte is folded in starting from its low bit.
                        ret = ((ret & 0x0001) == 0x0001) ? (UInt16)((ret >> 1) ^ 0xA001) : (UInt16)(ret >> 1);
                    }
                }
                CRC_High = (byte)((ret & 0xFF00) >> 8); /* High byte */
                CRC_Low = (byte)(ret & 0x00FF);     /* Low byte */
                // The low byte goes before the high byte, in the same array, which is changed in
                // place and returned.
                yData[len - 2] = CRC_Low;
                yData[len - 1] = CRC_High;
                return yData;
            }
            else
            {
                // An empty input gives back two zero bytes instead of a packet.
                return new byte[2];
            }
        }
        /// <summary>
        /// Build a first Ymodem pack
        /// </summary>
        /// <param name="filename">File Name</param>
        /// <param name="filesize">File size</param>
        /// <returns>first package</returns>
        public byte[] GetFirstPackage(string filename, int filesize)
        {
            int pos = 0;
            // Three framing bytes, 128 data bytes and two checksum bytes; any data bytes not
            // written stay zero.
            byte[] ret = new byte[128 + 3 + 2];
            char[] chs = filename.ToCharArray();
            
            // SOH flag
            ret[pos++] = 0x01;
            // pkg index
            ret[pos++] = this.pkgIndex;
            //pkg index 取反
            ret[pos++] = (byte)~this.pkgIndex;
            // 文件名
            for (int i = 0; i < filename.Length; i++)
            {
                // Each character is cast to one byte, so only its low 8 bits are kept.
                ret[pos++] = (byte)chs[i];
            }
            //文件名以0x00结束
            ret[pos++] = 0x00;

            // 文件大小
            chs = filesize.ToString("x").ToCharArray();
            // The size is written as lowercase hexadecimal text, so a 300-byte file gives "12c".
            for (int i = 0; i < chs.Length; i++)
            {
                ret[pos++] = (byte)chs[i];
            }
            // 16进制字符串以0x00结束
            ret[pos++] = 0x00;
            return this.frameCRC16(ret);
        }
        /// <summary>
        /// Send file per Ymodem protocol
        /// </summary>
        /// <param name="filePath">source file path</param>
        public void SendFile(string filePath)
        {
            byte[] frame = MyTool.MyFile.ReadBytes(filePath);
            // The whole path string, not just the file name, is put into the first packet.
            byte[] ret = GetFirstPackage(filePath, frame.Length);
            serialPort.Write(ret, 0, ret.Length);
            byte[] ACKbuf = new byte[1];
            // Reads one reply byte, and anything other than 0x06 stops the transfer with an
            // exception.
            serialPort.Read(ACKbuf, 0, 1);
            if (ACKbuf[0] != 0x06)
            {
                throw new Exception("Failed to receive ACK for file name and size");
            }
            byte[] content = File.ReadAllBytes(filePath);
            int cnt = 0;
            while (true)
            {
                byte[] header = new byte[3];
                header[0] = 0x01;
                // Data packets count from 0, the same index the first packet used, and the byte
                // cast wraps around after 255.
                header[1] = (byte)cnt;
                header[2] = (byte)(255 - cnt);
                serialPort.Write(header, 0, header.Length);
                // For a 300-byte file the slices are 0–128, 128–256 and a final 44-byte slice
                // 256–300, which is sent without padding.
                int start = cnt * 128;
                int end = Math.Min(start + 128, content.Length);

                byte[] payload = new byte[end - start];
                Array.Copy(content, start, payload, 0, payload.Length);
                serialPort.Write(payload, 0, payload.Length);
                serialPort.Read(ACKbuf, 0, 1);
                if (ACKbuf[0] != 0x06)
                {
                    throw new Exception(string.Format("Failed to receive ACK for packet {0}", cnt));
                }
                // Once the slice reaching the end has been acknowledged, a single 0x04 byte ends
                // the transfer. An empty file sends one header with no payload, then 0x04.
                if (end == content.Length)
                {
                    serialPort.Write(new byte[] { 0x04 }, 0, 1);
                    return;
                }
                cnt++;
            }
        }
    }
}
