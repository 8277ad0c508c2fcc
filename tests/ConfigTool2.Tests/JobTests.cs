using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;
using YMODEM;

namespace ConfigTool2.Tests
{
    public class PageJobTests
    {
        [Fact]
        public void StartWritesThePageLoaderAndAnswersTheWebsocket()
        {
            using (var tool = new RunningTool())
            {
                // Every .js file in config/pages is checked rather than a fixed list, so the test
                // follows whatever pages the tool folder holds.
                var loader = File.ReadAllText(Path.Combine(tool.Folder, "config", "js", "pageloader.js"));
                foreach (var page in Directory.GetFiles(Path.Combine(tool.Folder, "config", "pages"), "*.js"))
                {
                    Assert.Contains("<script src=\"pages/" + Path.GetFileName(page) + "\"></script>", loader);
                }
            }
        }

        [Fact]
        public void UseBrowserAndRestartWebAnswerIpAndPort()
        {
            using (var tool = new RunningTool())
            {
                // Only the end of the answer is checked, so the address before ":" + port may be
                // any local address.
                tool.Call("UseBrowser", "{\"port\":\"" + tool.Port + "\",\"createWeb\":\"false\"}");
                Assert.EndsWith(":" + tool.Port, tool.Answer("ok"));
                // RestartWeb answers under the "restarted" name given here and must still report
                // the same port.
                tool.Call("RestartWeb", "", "restarted");
                Assert.EndsWith(":" + tool.Port, tool.Answer("restarted"));
            }
        }

        [Fact]
        public void CopyrightAndSetTitleAnswer()
        {
            using (var tool = new RunningTool())
            {
                tool.Call("Copyright", "");
                Assert.Equal("Sample Devices Co., Ltd.", tool.Answer("ok"));
                // The C# escape makes the title RTU\7 with one backslash; it must come back
                // unchanged rather than being read as an escape.
                tool.Call("SetTitle", "RTU\\7", "title");
                Assert.Equal("RTU\\7", tool.Answer("title"));
            }
        }
    }

    public class SerialJobTests
    {
        [Fact]
        public void PortsAreListedOpenedChangedAndClosed()
        {
            using (var tool = new RunningTool())
            {
                tool.Call("GetUseablePorts", "");
                // The tool's list must match SerialPort.GetPortNames joined by commas, in the same
                // order.
                Assert.Equal(string.Join(",", SerialPort.GetPortNames()), tool.Answer("ok"));
                // Opening answers JSON naming the port with state "true"; closing answers the same
                // shape with "false".
                Assert.Equal("{\"com\":\"" + tool.Link + "\",\"state\":\"true\"}", tool.OpenDevice());
                tool.Call("SetPortBps", "9600");
                // SetPortBps echoes the new rate.
                Assert.Equal("9600", tool.Answer("ok"));
                tool.Call("ClosePort", "");
                Assert.Equal("{\"com\":\"" + tool.Link + "\",\"state\":\"false\"}", tool.Answer("ok"));
                // A bps that is not a number opens at 9600; a missing port answers the error function.
                tool.Call("OpenPort", "{\"com\":\"" + tool.Link + "\",\"bps\":\"fast\"}");
                Assert.Contains("\"state\":\"true\"", tool.Answer("ok"));
                // A path under the test root that names no device makes the open fail, and that
                // failure comes back under the "err" name.
                tool.Call("OpenPort", "{\"com\":\"" + tool.Root + "/none\",\"bps\":\"9600\"}");
                Assert.NotEmpty(tool.Answer("err"));
            }
        }

        [Fact]
        public void SentTextIsAnsweredAsDataAndLines()
        {
            using (var tool = new RunningTool())
            {
                tool.OpenDevice();
                tool.Call("SendData", "A=1\n");
                // SendData answers an empty string; the device's reply then arrives twice, raw
                // under dataReceived and, once a newline ends it, as the line under
                // newLineReceived.
                Assert.Equal("", tool.Answer("ok"));
                Assert.Contains("CMD OK", tool.Answer("dataReceived"));
                Assert.Equal("CMD OK", tool.Answer("newLineReceived"));
            }
        }

        [Fact]
        public void CommandsGoOneAfterAnotherWithProgress()
        {
            using (var tool = new RunningTool())
            {
                tool.OpenDevice();
                // With two commands, each answered command moves progress by 50.
                tool.Call("SendCmds", "[\"A=1\\n\",\"A?\\n\"]", "progress");
                // Progress is reported from the thread pool, so 50 and 100 may arrive in either order.
                Assert.Equal(new[] { "100", "50" }, new[] { tool.Answer("progress"), tool.Answer("progress") }.OrderBy(p => p));
                // The lines come back in command order: CMD OK for A=1, then A=1 for the query A?.
                Assert.Equal("CMD OK", tool.Answer("newLineReceived"));
                Assert.Equal("A=1", tool.Answer("newLineReceived"));
            }
        }

        [Fact]
        public void CommandsWithoutAnswersAreBusyAndCanBeCanceled()
        {
            using (var tool = new RunningTool())
            {
                // The port is closed, so each command waits for the whole timeout.
                tool.Call("SetCmdExecTimeout", "2");
                Assert.Equal("Set ok.", tool.Answer("ok"));
                tool.Call("SendCmds", "[\"A=1\\n\",\"B=2\\n\",\"C=3\\n\"]", "progress", "busy");
                // After the first of three commands times out, progress is 1/3, reported as 33.
                Assert.Equal("33", tool.Answer("progress"));
                tool.Call("SendCmds", "[\"D=4\\n\"]", "progress", "busy");
                // A second list sent while the first still runs is refused under the busy name
                // rather than queued.
                Assert.Equal("System is busy!", tool.Answer("busy"));
                tool.Call("CancelAfterCmds", "", "canceled");
                Assert.Equal("Canceled", tool.Answer("canceled"));
                // The second command's progress and the cancel's 0 may arrive in either order.
                Assert.Equal(new[] { "0", "66" }, new[] { tool.Answer("progress"), tool.Answer("progress") }.OrderBy(p => p));
            }
        }

        [Fact]
        public void FileIsSentInPartsOrWhole()
        {
            using (var tool = new RunningTool())
            {
                // 2500 bytes in 1024-byte parts give three parts of 1024, 1024 and 452 bytes.
                var bytes = Enumerable.Range(0, 2500).Select(i => (byte)(i * 7)).ToArray();
                var file = Path.Combine(tool.Root, "f.bin");
                File.WriteAllBytes(file, bytes);
                tool.OpenDevice();
                tool.Call("SendFile", "{\"filename\":\"" + file + "\",\"partLen\":\"1024\"}");
                var first = JObject.Parse(tool.Answer("ok"));
                Assert.Equal("3", (string)first["parts"]);
                // The first call sends part 0, and sum is reported as "index:sum of that part's
                // bytes".
                Assert.Equal("0:" + bytes.Take(1024).Sum(b => b), (string)first["sum"]);
                Assert.Equal(bytes.Sum(b => b).ToString(), (string)first["fileBytesSum"]);
                tool.Call("SendFile", "{\"filename\":\"" + file + "\",\"index\":\"-1\"}");
                // Index -1 sends the next part, index 1, and part numbers in the answer are
                // one-based, so it is reported as 2.
                Assert.Equal("2", (string)JObject.Parse(tool.Answer("ok"))["part"]);
                var small = Path.Combine(tool.Root, "small.bin");
                File.WriteAllBytes(small, new byte[] { 1, 2, 3 });
                // A file no longer than partLen goes out whole, unpadded, so the device gets
                // exactly its 3 bytes.
                tool.Call("SendFile", "{\"filename\":\"" + small + "\",\"partLen\":\"1024\",\"index\":\"0\"}");
                Assert.Equal("Sent all data of file.", (string)JObject.Parse(tool.Answer("ok"))["tip"]);
                // No part of the earlier, partly sent file is left to send.
                tool.Call("SendFile", "{\"filename\":\"" + small + "\"}");
                Assert.Equal("No data need send.", (string)JObject.Parse(tool.Answer("ok"))["tip"]);

                // The device gets parts 0 and 1 of the big file (2048 bytes) and then the 3 small
                // bytes; the big file's last part is never sent.
                var expected = bytes.Take(2048).Concat(new byte[] { 1, 2, 3 }).ToArray();
                var received = Path.Combine(tool.DeviceFolder, "received.bin");
                // Waits until the device file holds at least the expected length, then compares
                // the whole file, so any extra bytes fail the test.
                RunningTool.WaitFor(() => new FileInfo(received).Length >= expected.Length, "the parts");
                Assert.Equal(expected, File.ReadAllBytes(received));
            }
        }

        [Fact]
        public void SumFileAndFileSum()
        {
            using (var tool = new RunningTool())
            {
                // Bytes 0..255 then 0..43 (300 values cast to byte) sum to 32640 + 946 = 33586.
                var bytes = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();
                var file = Path.Combine(tool.Root, "in.bin");
                var outfile = Path.Combine(tool.Root, "out.bin");
                File.WriteAllBytes(file, bytes);
                long sum = bytes.Sum(b => b);
                tool.Call("CreateSumFile", "{\"infile\":\"" + file + "\",\"outfile\":\"" + outfile + "\"}");
                Assert.Equal(sum.ToString(), (string)JObject.Parse(tool.Answer("ok"))["sum"]);
                // The out file is the input followed by the sum as 8 bytes from BitConverter, in
                // the machine's byte order.
                Assert.Equal(bytes.Concat(BitConverter.GetBytes(sum)).ToArray(), File.ReadAllBytes(outfile));
                // GetFileDataSum takes the bare path, not JSON, and answers the sum alone.
                tool.Call("GetFileDataSum", file);
                Assert.Equal(sum.ToString(), tool.Answer("ok"));
            }
        }
    }

    public class YmodemJobTests
    {
        [Fact]
        public void YmodemSendsTheFileAfterTheDevicesC()
        {
            using (var tool = new RunningTool())
            {
                var bytes = Enumerable.Range(0, 2500).Select(i => (byte)(i * 13)).ToArray();
                var file = Path.Combine(tool.Root, "y.bin");
                File.WriteAllBytes(file, bytes);
                tool.OpenDevice();
                // This line makes the device side start receiving, after which it sends the C that
                // opens the transfer.
                tool.Call("SendData", "ymodem\n");
                tool.Call("SendYmodem", "{\"filename\":\"" + file + "\"}", "progress");
                // Polls the progress answers until one reads 100, the end of the transfer.
                RunningTool.WaitFor(() => tool.Answer("progress") == "100", "progress 100");
                // DeviceFile gives where the device side wrote the sent file; its content must
                // match byte for byte.
                Assert.Equal(bytes, File.ReadAllBytes(tool.DeviceFile(file)));
            }
        }

        [Fact]
        public void YmodemCancelBeforeTheCLeavesTheFileUnsent()
        {
            using (var tool = new RunningTool())
            {
                var file = Path.Combine(tool.Root, "cancel.bin");
                File.WriteAllBytes(file, new byte[100]);
                tool.OpenDevice();
                tool.Call("SendYmodem", "{\"filename\":\"" + file + "\"}", "progress");
                tool.Call("YmodemCancel", "");
                tool.Call("SendData", "ymodem\n");
                // The cancel comes before the device sends its C, so the C finds no transfer; the
                // wait gives the device time to write a file if one were still sent.
                Thread.Sleep(2500);
                Assert.False(File.Exists(Path.Combine(tool.DeviceFolder, "cancel.bin")));
            }
        }

        [Fact]
        public void YModem2SendsTheFileOverAnOpenPort()
        {
            // The tool program is not started; the test drives the linked port itself at 115200
            // baud with a 5 second read timeout.
            using (var tool = new RunningTool(startProgram: false))
            using (var port = new SerialPort(tool.Link, 115200) { ReadTimeout = 5000 })
            {
                var bytes = Enumerable.Range(0, 300).Select(i => (byte)(i * 3)).ToArray();
                var file = Path.Combine(tool.Root, "y2.bin");
                File.WriteAllBytes(file, bytes);
                port.Open();
                // SendFile returns when the transfer is over, so the file can be checked straight
                // away without polling.
                new YModem2(port).SendFile(file);
                Assert.Equal(bytes, File.ReadAllBytes(tool.DeviceFile(file)));
            }
        }
    }
}
