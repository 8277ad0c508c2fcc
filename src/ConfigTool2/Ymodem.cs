/*
 * Uploads one file over a byte channel given as the SendBytes delegate, with the device's replies
 * fed in through RecvSerialData. SendFile only records the file and arms the READY state. The
 * device's 'C' then triggers the header packet, and the device's ACK to that header starts the
 * background worker. From then on, RecvSerialData and the worker thread coordinate through State,
 * pkgIndex and the static lastOperateOk flag, which the worker polls. The worker reports progress
 * to msgCallBack as JSON, and its completion handler resets the instance for the next SendFile.
 */
using ConfigTool2.Properties;
using MyTool;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading;

namespace ConfigTool2
{
    /// <summary>
    /// Sends one file with YMODEM: on 'C' from the device a 128-byte header packet is sent, then
    /// after ACK a background worker sends 1024-byte STX packets, each waiting for ACK or NAK (a
    /// NAK sends the block again), then EOT until it is ACKed, then an empty header packet.
    /// </summary>
    public class Ymodem
    {
        public delegate bool SendBytesHandler(byte[] data);

        /// <summary>
        /// A run goes READY, FIRSTPKG_SENT, FILE_SENDING, DATA_SEND_COMPLETED and TERMINATING, then
        /// back to NONE when the worker completes; a NAK to the header leaves TERMINATED until the
        /// next SendFile.
        /// </summary>
        public enum YmodemState
        {
            YMODEM_STATE_NONE,
            
            YMODEM_STATE_READY,

            YMODEM_STATE_FIRSTPKG_SENT,
            
            YMODEM_STATE_FIRSTPKG_SEND_FAIL,
            
            YMODEM_STATE_FIRSTPKG_SEND_SUCCESS,
            
            YMODEM_STATE_FILE_SENDING,//==state5
            
            YMODEM_STATE_DATA_SEND_COMPLETED,//==state6
            
            YMODEM_STATE_TERMINATING,//==state7

            YMODEM_STATE_TERMINATED,//==state8
        }

        const byte SOH = 0x01;
        const byte STX = 0x02;
        const byte EOT = 0x04;
        const byte ACK = 0x06;
        const byte NAK = 0x15;

        /// <summary>
        /// Either case of 'C' is taken as the device's request to start.
        /// </summary>
        const byte C = 0x43;
        const byte c = 0x63;

        /// <summary>
        /// Payload sizes; with 3 header bytes and 2 CRC bytes, a data frame is 1029 bytes and a
        /// header frame 133.
        /// </summary>
        const int PKG_DATA_LEN = 1024;
        const int FE_PKG_DATA_LEN = 128;

        private const bool DEBUG = false;

        /// <summary>
        /// Static, so all instances share it; the worker clears it before each block and
        /// RecvSerialData sets it on ACK or NAK.
        /// </summary>
        public static bool lastOperateOk = true;

        /// <summary>
        /// Milliseconds, polled in 10 ms steps, so 2000 allows up to 200 checks.
        /// </summary>
        public static int execTimeout = 2000;


        public string FileName { get; set; }

        public int FileSize { get; set; }

        public YmodemState State { get; set; }

        /// <summary>
        /// Non-'C' replies tolerated in READY; starting at 5, the sixth such reply aborts the run.
        /// </summary>
        public int WaitCTimes { get; set; } 

        public SendBytesHandler SendBytes { get; set; }

        public Action<string> msgCallBack=null;

        public string callbackArgs = null;

        /// <summary>
        /// Block number, wrapping from 255 to 0 as a byte; 0 for the header, set to 1 before the
        /// first data block.
        /// </summary>
        private byte pkgIndex = 0;

        private BackgroundWorker backExecuter = new BackgroundWorker();

        public Ymodem(SendBytesHandler SendBytes) 
        {
            pkgIndex = 0;
            State = YmodemState.YMODEM_STATE_NONE;
            this.SendBytes = SendBytes;
            this.WaitCTimes = 5;
            InitWorker();
        }

        private void InitWorker()
        {
            backExecuter.WorkerSupportsCancellation = true;
            backExecuter.WorkerReportsProgress = true;
            backExecuter.ProgressChanged += executerProgressChanged;
            backExecuter.RunWorkerCompleted += executeCompleted;
            backExecuter.DoWork += executerWork;
        }

        private bool PrintBytes(byte[] data)
        {
            if (data == null || data.Length < 133) { return false; }

            Console.WriteLine("Index "+data[1] + ":" + MyTools.ByteToHexStr(data));
            return true;
        }

        public void SendFile(string filename, Action<string> msgCallBack, string callbackArgs)
        {
            this.msgCallBack = msgCallBack;
            this.callbackArgs = callbackArgs;
            // A missing file returns with State unchanged, though the callbacks are already
            // replaced.
            if (string.IsNullOrEmpty(filename) || !MyFile.IsExist(filename) )
            {
                return;
            }

            if (State != YmodemState.YMODEM_STATE_NONE)
            {
                Console.Write("上次操作未完成");
                State = YmodemState.YMODEM_STATE_NONE;
            }
            FileName = filename;
            State = YmodemState.YMODEM_STATE_READY;
        }

        private void executerWork(object sender, DoWorkEventArgs e)
        {
            var fileBytes = MyFile.ReadBytes(FileName);
            FileSize = fileBytes.Length;
            byte[] data = new byte[PKG_DATA_LEN+5];
            //全部发送完毕后，收到应答（ACK），即可知道发送完成
            byte[] pkgdata;
            // Rounds up: 2500 bytes gives 2 + 1 = 3 blocks; an empty file gives none and goes
            // straight to EOT.
            int pkgCount = FileSize / PKG_DATA_LEN + (FileSize % PKG_DATA_LEN > 0 ? 1 : 0);
            int readCount = 0;
            Console.WriteLine("开始发送数据，包总数:"+pkgCount);
            for (int i = 0; i < pkgCount; i++)
          {
                // Zeroing pads a short final block, since only readCount bytes are copied in.
                Array.Clear(data, 0, PKG_DATA_LEN+5);
                if (backExecuter.CancellationPending)
                {
                    e.Cancel = true;
                    backExecuter.ReportProgress(0, i);
                    break;
                }
                // Every block but the last holds 1024 bytes; the last holds the remainder, e.g.
                // 452 of 2500, or 1024 when the size is an exact multiple.
                readCount = i != pkgCount - 1 || FileSize % PKG_DATA_LEN == 0 ? PKG_DATA_LEN : FileSize % PKG_DATA_LEN;
                pkgdata = MyTools.SubBytes(fileBytes, i * PKG_DATA_LEN, readCount);
                data[0] = STX;
                data[1] = pkgIndex++;
                // The complement of the block number, e.g. block 1 gives 0xFE.
                data[2] = (byte)~data[1];

                Array.Copy(pkgdata, 0, data, 3, readCount);

                data = frameCRC16(data);

                // Cleared before the send so only a reply to this block ends the wait below.
                lastOperateOk = false;
                if (!SendBytes(data))
                {
                    backExecuter.ReportProgress(-1);
                    backExecuter.CancelAsync();
                }

                for (int j = execTimeout / 10; !lastOperateOk && j > 0; j--)
                {
                    Thread.Sleep(10);
                }

                // No reply in time reports -1 and ends the worker without EOT; executeCompleted
                // then resets the state.
                if (!lastOperateOk)
                {
                    backExecuter.ReportProgress(-1);
                    backExecuter.CancelAsync();
                    return ;
                }

                // A NAK also sets lastOperateOk but steps pkgIndex back, so this block goes again.
                if (pkgIndex == data[1])
                {
                    // E.g. sending block 4 makes pkgIndex 5; a NAK steps it back to 4, matching
                    // data[1], so the same i runs again.
                    i--;
                    continue;
                }
                // Percent of blocks done, e.g. 33, 66, 100 for three blocks.
                backExecuter.ReportProgress((i + 1)*100 / pkgCount);
            }

            // Moving to this state lets the device's ACK to the EOT switch the state to
            // TERMINATING; a NAK to it sends EOT again.
            this.State = YmodemState.YMODEM_STATE_DATA_SEND_COMPLETED;
            SendBytes(new byte[] { EOT });

            //发完了，发送空的首包，结束
            byte[] eotdata = new byte[133];
            // A header with block 0 and no file name ends the YMODEM batch.
            eotdata[0] = SOH;
            eotdata[1] = 0;
            eotdata[2] = (byte)~(eotdata[1]);
            eotdata = frameCRC16(eotdata);

            // Waits up to execTimeout for the ACK to EOT, then sends the empty header whether or
            // not it came.
            for (int i = execTimeout / 10; this.State != YmodemState.YMODEM_STATE_TERMINATING && i > 0; i--)
            {
                Thread.Sleep(10);
            }
            SendBytes(eotdata);
        }

        private void executerProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Sends a JSON object whose method is callbackArgs and whose data is the percent; -1
            // marks a failure and 0 a cancel.
            if (msgCallBack != null)
            { 
                Dictionary<string,string> map=new Dictionary<string, string>();
                map.Add("method", callbackArgs);
                map.Add("data", e.ProgressPercentage.ToString());
                msgCallBack(JsonConvert.SerializeObject(map));
                Console.WriteLine(JsonConvert.SerializeObject(map));
            }
        }

        /// <summary>
        /// Runs when the worker ends for any reason, returning block number, state and retry count
        /// to their start values.
        /// </summary>
        private void executeCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.pkgIndex = 0;
            this.State = YmodemState.YMODEM_STATE_NONE;
            this.WaitCTimes = 5;
            Console.WriteLine("文件发送完成");
        }

        /// <summary>
        /// 接收返回值
        /// </summary>
        public void RecvSerialData(byte[] data)
        {
            // Only the first byte of each reply is checked; an empty array throws.
            switch (State)
            {
                case YmodemState.YMODEM_STATE_READY:
                    if (data[0] == C || data[0] == c)
                    {
                        if (!string.IsNullOrEmpty(FileName))
                        {
                            // The file is read here only for its length; the worker reads it
                            // again.
                            data = MyFile.ReadBytes(FileName);
                            this.FileSize = data.Length;
                            // Uses the current pkgIndex, which is 0 after construction or a
                            // completed run.
                            byte[] firstdata = GetFirstPackage(FileName, FileSize);
                            // If the send fails, State stays READY, so the next 'C' retries the
                            // header.
                            if (SendBytes(firstdata))
                            {
                                State = YmodemState.YMODEM_STATE_FIRSTPKG_SENT;
                                Console.WriteLine("第一包文件名已经发出");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine(String.Format("数据不正确，收到字节数为{0}:{1}", data.Length, MyTools.BytesToString(data)));
                        if (this.WaitCTimes > 0)
                        {
                            this.WaitCTimes--;
                        }
                        else if (this.WaitCTimes == 0)
                        {
                            State = YmodemState.YMODEM_STATE_NONE;
                            WaitCTimes = 5;
                            Console.WriteLine("返回错误，发送终止");
                        }
                    }
                    break;
                case YmodemState.YMODEM_STATE_FIRSTPKG_SENT:
                    // State changes before the worker starts so ACKs for data blocks reach the
                    // FILE_SENDING case.
                    if (data[0]==ACK)
                    {
                        Console.WriteLine("返回成功，准备发送文件内容");
                        State = YmodemState.YMODEM_STATE_FILE_SENDING;
                        sendFile(FileName);
                    }
                    else if (data[0] == NAK)
                    {
                        // TERMINATED has no case, so later replies only reach the default log.
                        State = YmodemState.YMODEM_STATE_TERMINATED;
                        Console.WriteLine("返回错误，发送终止");
                    };
                    break;
                case YmodemState.YMODEM_STATE_FILE_SENDING:
                    if (data[0] == ACK)
                    {
                        lastOperateOk = true;
                    }
                    else if (data[0] == NAK)
                    {
                        // Steps back past 0 too, for a block number that wrapped.
                        pkgIndex--;
                        lastOperateOk = true ;
                    };
                    break;
                case YmodemState.YMODEM_STATE_DATA_SEND_COMPLETED:
                    if (data[0] == ACK)
                    {
                        State = YmodemState.YMODEM_STATE_TERMINATING;
                    }
                    else if (data[0] == NAK)
                    {
                        SendBytes(new byte[] { EOT });
                    }
                    break;
                // Reached in every state without its own case, e.g. NONE and TERMINATED; the reply
                // is only logged.
                default:
                    Console.WriteLine("收到未知返回码: " + data[0]);
                    break;
            }
        }

        private  void sendFile(string fileName)
        {
            Console.WriteLine("准备发送文件:"+fileName + "; 文件字节数:" + this.FileSize);
            // Data blocks are numbered from 1 because the header used 0.
            pkgIndex = 1;
            
            // executerWork reads the FileName property, not the worker argument.
            backExecuter.RunWorkerAsync(FileName);
        }

        /// <summary>
        /// CRC16，多项式0xA001（反向），初始值为0xFFFF，校验值写入数组末尾两字节，低字节在前
        /// </summary>
        /// <param name="yData">帧数据，前3字节为帧头，末尾2字节存放校验值</param>
        /// <returns>写入校验值后的帧数据</returns>
        private byte[] frameCRC16_bak(byte[] yData)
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
        /// CRC-16 with polynomial 0x1021 and start value 0 over bytes 3 to length-3, i.e. the
        /// payload only; for a 133-byte frame that is indices 3 to 130. The result goes high byte
        /// first into the last two bytes of the same array.
        /// </summary>
        private byte[] frameCRC16(byte[] yData)
        {
            int m_nLen = yData.Length;
            if (m_nLen > 0)
            {
                ushort _rCRC_16 = 0x0000;
                for (int i = 3; i < (m_nLen - 2); i++)
                {
                    // Each byte enters the top 8 bits; each of the 8 rounds shifts left and XORs
                    // in 0x1021 when the top bit was set.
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
        /// Header packet: SOH, block number and complement, then the file name without its folder
        /// in the system's encoding, a 0, the size in decimal and a 0. Name plus size must fit in
        /// the 128 data bytes or the array index throws.
        /// </summary>
        public byte[] GetFirstPackage(string filename,int filesize)
        {
            int dataStep = 0;
            byte[] data = new byte[133];
            byte[] name = Encoding.Default.GetBytes(Path.GetFileName(filename));
            data[dataStep++] = SOH;
            data[dataStep++] = pkgIndex;
            data[dataStep++] = (byte)~pkgIndex;

            for (int i = 0; i < name.Length; i++)
            {
                data[dataStep++] = name[i];
            }
            // The 0 byte separates the name from the size, as YMODEM requires.
            data[dataStep++] = 0x00;

            // Size goes out as decimal text, so 4096 is written as "4096".
            char[] chars = filesize.ToString().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                data[dataStep++] = (byte)chars[i];
            }
            data[dataStep++] = 0x00;
            return frameCRC16(data);
        }
        
    }
}
