/*
 * Splits a file into fixed-length parts and sends them one per call through the SendData delegate,
 * answering each call with a JSON reply built from an array of alternating names and values. A
 * request whose index is 0 reads the file and either sends it whole or cuts it into parts. It
 * keeps the parts and their sums in fileBytesList and sumList and sends part 0. Later requests
 * each send one stored part from nextSendIndex, so an index-0 request must come first. A send that
 * returns false throws and leaves nextSendIndex unchanged.
 */
using MyTool;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ConfigTool2
{
    class SendPartFile
    {
        public delegate bool SendDataHandler(byte[] bytes);

        SendDataHandler SendData;
        List<byte[]> fileBytesList = new List<byte[]>();
        List<long> sumList = new List<long>();

        int nextSendIndex = 0;
        public SendPartFile(SendDataHandler sendData)
        {
            SendData = sendData;
        }

        /// <summary>
        /// Adds the bytes as unsigned values into a long, e.g. {0xFF, 0x01} gives 256; an empty
        /// array gives 0.
        /// </summary>
        public long getBytesSum(byte[] bytes)
        {
            long sum = 0;
            for (int i = 0; i < bytes.Length; i++)
            {
                sum += bytes[i];
            }
            return sum;
        }

        public long getFileDataSum(string filename)
        {
            var fileBytes = MyFile.ReadBytes(filename);
            return getBytesSum(fileBytes);
        }

        public string SendFile(string msg)
        {
            var jsObj = JsonConvert.DeserializeObject<Dictionary<string, string>>(msg);

            string[] result = null;

            var index = MyTools.GetDictionaryIntValue(jsObj, "index", nextSendIndex);
            if (index == 0)
            {
                var fileBytes = MyFile.ReadBytes(jsObj["filename"]);
                var partLen = MyTools.GetDictionaryIntValue(jsObj, "partLen");
                int size = fileBytes.Length;
                long bytesSum = getBytesSum(fileBytes);
                // A file no longer than partLen, or a partLen of 0 or less, goes out whole, e.g.
                // 1024 bytes with partLen 1024 is one send.
                if (size > partLen && partLen > 0)
                {
                    fileBytesList.Clear();
                    sumList.Clear();
                    nextSendIndex = 0;
                    byte[] partBytes = null;
                    long partSum = 0;
                    for (int x = 0; x < size; x++)
                    {
                        // Each multiple of partLen starts a new buffer of partLen bytes after
                        // storing the previous one; with 2500 bytes and partLen 1024, parts begin
                        // at 0, 1024 and 2048, and the last holds 452 file bytes followed by
                        // zeros.
                        if (x % partLen == 0)
                        {
                            if (x != 0)
                            {
                                fileBytesList.Add(partBytes);
                                sumList.Add(partSum);
                            }
                            partBytes = new byte[partLen];
                        }
                        partBytes[x % partLen] = fileBytes[x];
                        // partSum is not reset between parts, so each sumList entry is the total
                        // of all bytes up to the end of its part, and the last one equals
                        // bytesSum.
                        partSum += fileBytes[x];
                    }
                    if (partBytes != null)
                    {
                        fileBytesList.Add(partBytes);
                        sumList.Add(partSum);
                    }
                    // Only part 0 is sent here; nextSendIndex becomes 1, which is also the 1-based
                    // part number reported back. A part that could not be sent is not counted.
                    if (!SendData(fileBytesList[nextSendIndex])) throw new Exception("Failed to send part 1.");
                    nextSendIndex++;
                    result = new string[] { "filename", jsObj["filename"], "filesize", size.ToString(), "fileBytesSum", bytesSum.ToString(), "part", nextSendIndex.ToString(), "parts", fileBytesList.Count.ToString(), "tip", "Sent first part.", "sum", (nextSendIndex - 1) + ":" + sumList[0] };
                }
                else
                {
                    // A whole file leaves no parts behind for a later request without an index.
                    fileBytesList.Clear();
                    sumList.Clear();
                    if (!SendData(fileBytes)) throw new Exception("Failed to send the file.");
                    result = new string[] { "filename", jsObj["filename"], "filesize", size.ToString(), "fileBytesSum", bytesSum.ToString(), "part", "1", "parts", "1", "tip", "Sent all data of file."  };
                }
                return MyJsonTool.ArrayToJsonStr(result);
            }
            else
            {
                // -1 continues from the current position; any other nonzero index jumps to that
                // 0-based part.
                nextSendIndex = index == -1 ? nextSendIndex : index;
                // An index past the last part, or no parts kept from an index-0 request, gives the
                // No data reply.
                if (nextSendIndex < fileBytesList.Count)
                {
                    // nextSendIndex advances only when the part was sent.
                    if (!SendData(fileBytesList[nextSendIndex])) throw new Exception("Failed to send part " + (nextSendIndex + 1) + ".");
                    nextSendIndex++;
                    // After sending 0-based part 2 of 3, part reads 3 and tip reads Sent 3/3.
                    result = new string[] { "filename", MyTools.GetDictionaryValue(jsObj, "filename", ""), "part", nextSendIndex.ToString(), "parts", fileBytesList.Count.ToString(), "tip", "Sent " + nextSendIndex + "/" + fileBytesList.Count + "." };
                    return MyJsonTool.ArrayToJsonStr(result);
                }
                else {
                    result = new string[] { "filename", MyTools.GetDictionaryValue(jsObj, "filename", ""), "tip", "No data need send."};
                    return MyJsonTool.ArrayToJsonStr(result);
                }
            }
        }

    }
}
