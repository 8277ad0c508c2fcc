using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace MyTool
{
    /// <summary>
    /// Opens and closes one serial port, sends text or bytes, and hands on what it reads: every
    /// chunk to the DataReceivedDelegate and every line (ended by \n, \r dropped) to receivedNewLine.
    /// Reading runs on a background thread, since Mono never raises SerialPort.DataReceived.
    /// </summary>
    public class MySerialPortHelper
    {
        public delegate void DataReceivedDelegate(byte[] data);

        public delegate void UpdateComStatusDelegate(bool isOpen);

        public delegate void ReceivedNewLineDelegate(string line);

        public SerialPort serialPort;

        public UpdateComStatusDelegate updateComStatus;

        public ReceivedNewLineDelegate receivedNewLine;

        private DataReceivedDelegate dataReceived;

        /// <summary>
        /// The reading thread runs while it is still this one, so one left over from an earlier
        /// open stops by itself.
        /// </summary>
        private Thread readThread = null;

        public MySerialPortHelper(SerialPort serialPort, DataReceivedDelegate dataReceived)
        {
            this.serialPort = serialPort;
            this.dataReceived = dataReceived;
        }

        public void OpenPort(string portName)
        {
            serialPort.PortName = portName;
            serialPort.ReadTimeout = 100;
            serialPort.Open();
            readThread = new Thread(ReadWork) { IsBackground = true };
            readThread.Start();
            updateComStatus?.Invoke(true);
        }

        /// <summary>
        /// Does not wait for the reading thread: its handlers may be waiting for the window's thread.
        /// </summary>
        public void closePort()
        {
            readThread = null;
            if (serialPort.IsOpen)
            {
                serialPort.Close();
            }
            updateComStatus?.Invoke(false);
        }

        public bool IsPortOpen()
        {
            return serialPort.IsOpen;
        }

        public string[] GetPortNames()
        {
            return SerialPort.GetPortNames();
        }

        public bool SendData(string data)
        {
            return SendData(serialPort.Encoding.GetBytes(data));
        }

        public bool SendData(byte[] data)
        {
            try
            {
                if (!serialPort.IsOpen) return false;
                serialPort.Write(data, 0, data.Length);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ReadWork()
        {
            byte[] buffer = new byte[4096];
            Decoder decoder = Encoding.Default.GetDecoder();
            StringBuilder line = new StringBuilder();
            while (readThread == Thread.CurrentThread && serialPort.IsOpen)
            {
                int count;
                try
                {
                    count = serialPort.Read(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    break;
                }
                byte[] data = new byte[count];
                Array.Copy(buffer, data, count);
                dataReceived?.Invoke(data);

                char[] chars = new char[decoder.GetCharCount(data, 0, count)];
                decoder.GetChars(data, 0, count, chars, 0);
                foreach (char c in chars)
                {
                    if (c == '\n')
                    {
                        receivedNewLine?.Invoke(line.ToString());
                        line.Clear();
                    }
                    else if (c != '\r')
                    {
                        line.Append(c);
                    }
                }
            }
        }
    }
}
