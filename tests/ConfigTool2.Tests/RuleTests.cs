/*
 * Unit tests of the tool's rules without a running tool: how SendPartFile splits and indexes, the
 * YMODEM CRC, packet layout, retries and ready-state drop, command-file and config parsing, the
 * file-size limit of ReadBytes and JSON building. The send delegates given to SendPartFile and
 * Ymodem record each frame, and the YMODEM test answers from inside that delegate as a device
 * would. The last class runs Form1 on the Miniblink host in a collection kept apart from parallel
 * runs, because it changes the process's current directory and console output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MyTool;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConfigTool2.Tests
{
    public class RuleTests
    {
        private static string TempFile(byte[] bytes)
        {
            // GetTempFileName creates an empty file, which WriteAllBytes then overwrites.
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public void SendPartFileSplitsPadsAndFollowsTheIndex()
        {
            var sent = new List<byte[]>();
            // Every part is recorded in write order, so sent[i] is the i-th part written.
            var parts = new SendPartFile(b => { sent.Add(b); return true; });
            var file = TempFile(Enumerable.Repeat((byte)1, 2500).ToArray());
            Func<string, JObject> send = extra => JObject.Parse(parts.SendFile("{\"filename\":\"" + file + "\"" + extra + "}"));

            // 2500 bytes of 1 in 1000-byte parts give 3 parts, and part 0 sums to 1000.
            var first = send(",\"partLen\":\"1000\"");
            Assert.Equal("3", (string)first["parts"]);
            Assert.Equal("0:1000", (string)first["sum"]);
            // Index -1 sends the next part, index 1, and part numbers in the answer are one-based,
            // so it is reported as 2.
            Assert.Equal("2", (string)send(",\"index\":\"-1\"")["part"]);
            // A missing index sends the next part; the last is zero-padded to partLen.
            Assert.Equal("Sent 3/3.", (string)send("")["tip"]);
            // The third part is the last 500 bytes plus 500 zeros of padding.
            Assert.Equal(Enumerable.Repeat((byte)1, 500).Concat(new byte[500]), sent[2]);
            // After the last part, index -1 has nothing left to send.
            Assert.Equal("No data need send.", (string)send(",\"index\":\"-1\"")["tip"]);
            // Another index jumps to that part.
            Assert.Equal("2", (string)send(",\"index\":\"1\"")["part"]);
            // Resending index 1 writes the very array written the first time, so parts are built
            // once and kept.
            Assert.Same(sent[1], sent[3]);
        }

        [Fact]
        public void YmodemCrcIsXmodemHighByteFirst()
        {
            // Three header bytes, the check string 123456789 and two bytes for the CRC; 0x31C3 is
            // the standard CRC-16/XMODEM check value of that string, expected high byte first in
            // the last two bytes.
            var frame = new byte[] { 0, 0, 0 }.Concat(Encoding.ASCII.GetBytes("123456789")).Concat(new byte[2]).ToArray();
            // frameCRC16 is a non-public instance method, so it is reached by reflection.
            typeof(Ymodem).GetMethod("frameCRC16", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new Ymodem(b => true), new object[] { frame });
            Assert.Equal(new byte[] { 0x31, 0xC3 }, frame.Skip(12));
            // YmodemTool builds the same header packet.
            Assert.Equal(new Ymodem(b => true).GetFirstPackage("/tmp/a.bin", 1500), new YmodemTool().CreateFirstFrame("/tmp/a.bin", 1500));
        }

        [Fact]
        public void YmodemSendsHeaderNumberedPaddedBlocksAndAClosingHeader()
        {
            // The values i % 251 + 1 are never zero, so the zero padding cannot be mistaken for
            // data; 1500 bytes give blocks of 1024 and 476.
            var bytes = Enumerable.Range(0, 1500).Select(i => (byte)(i % 251 + 1)).ToArray();
            var file = TempFile(bytes);
            var frames = new List<byte[]>();
            Ymodem ymodem = null;
            // The device NAKs the first data block and the first EOT, and ACKs the rest.
            ymodem = new Ymodem(b =>
            {
                int sent;
                // sent counts the frames so far that start with the same byte, so sent == 1 marks
                // the first STX data block or the first EOT; the reply is fed back before the send
                // returns.
                lock (frames) { frames.Add((byte[])b.Clone()); sent = frames.Count(f => f[0] == b[0]); }
                if (b[0] == 0x02 || b[0] == 0x04) ymodem.RecvSerialData(new byte[] { (byte)(sent == 1 ? 0x15 : 0x06) });
                return true;
            });
            ymodem.SendFile(file, null, null);
            // The device's C starts the transfer with the header frame, and this ACK accepts it;
            // from then on the delegate answers by itself.
            ymodem.RecvSerialData(new[] { (byte)'C' });
            ymodem.RecvSerialData(new byte[] { 0x06 });
            // Seven frames: header, data block 1 twice, data block 2, EOT twice and the closing
            // header.
            RunningTool.WaitFor(() => { lock (frames) return frames.Count == 7; }, "the closing header", 5);

            var name = Path.GetFileName(file);
            // SOH (1) with block 0 and its complement 0xFF opens the 128-byte header block.
            Assert.Equal(new byte[] { 1, 0, 0xFF }, frames[0].Take(3));
            // The header data is the file name, a zero byte, the size in decimal and another zero
            // byte.
            Assert.Equal(Encoding.ASCII.GetBytes(name + "\0" + "1500\0"), frames[0].Skip(3).Take(name.Length + 6));
            Assert.Equal(frames[1], frames[2]);
            // Data blocks use STX (2) for 1024 bytes and are numbered from 1, each followed by its
            // complement.
            Assert.Equal(new byte[] { 2, 1, 0xFE }, frames[2].Take(3));
            Assert.Equal(bytes.Take(1024), frames[2].Skip(3).Take(1024));
            Assert.Equal(new byte[] { 2, 2, 0xFD }, frames[3].Take(3));
            // The second block holds the last 476 bytes and 548 zeros.
            Assert.Equal(bytes.Skip(1024).Concat(new byte[1024 - 476]), frames[3].Skip(3).Take(1024));
            Assert.Equal(new[] { new byte[] { 4 }, new byte[] { 4 } }, frames.Skip(4).Take(2));
            // An all-zero header block ends the batch: 128 zero data bytes and a CRC of 0, since
            // CRC-16/XMODEM of zeros is 0.
            Assert.Equal(new byte[] { 1, 0, 0xFF }.Concat(new byte[130]), frames[6]);
        }

        [Fact]
        public void YmodemReadyDropsAfterFiveWrongBytes()
        {
            var ymodem = new Ymodem(b => true);
            ymodem.SendFile(TempFile(new byte[10]), null, null);
            // Five wrong bytes in the ready state leave it ready; the sixth drops it to NONE.
            for (int i = 0; i < 5; i++) ymodem.RecvSerialData(new[] { (byte)'x' });
            Assert.Equal(Ymodem.YmodemState.YMODEM_STATE_READY, ymodem.State);
            ymodem.RecvSerialData(new[] { (byte)'x' });
            Assert.Equal(Ymodem.YmodemState.YMODEM_STATE_NONE, ymodem.State);
        }

        [Fact]
        public void CommandFileLinesLoseCommentsAndBlankLines()
        {
            var file = TempFile(Encoding.ASCII.GetBytes("// comment\nA=1\n\n   \nA?\n"));
            // With "//" and true, comment lines and lines that are empty or only spaces are
            // dropped.
            Assert.Equal(new[] { "A=1", "A?" }, MyFile.ReadLines(file, "//", true));
        }

        [Fact]
        public void ConfigSplitsAtTheFirstEqualsAndTheLastRepeatWins()
        {
            var file = TempFile(Encoding.ASCII.GetBytes("// a=0\na=b=c\nk=1\nk=2\nnone\n"));
            // The // line is skipped, a=b=c splits at the first '=', k=2 replaces k=1, and "none",
            // having no '=', is dropped.
            var map = MyFile.ReadKeyValuesFromConfig(file);
            Assert.Equal(new Dictionary<string, string> { { "a", "b=c" }, { "k", "2" } }, map);
            // A missing file gives an empty map rather than an exception.
            Assert.Empty(MyFile.ReadKeyValuesFromConfig(file + ".missing"));
        }

        [Fact]
        public void ReadBytesRefusesFilesOverTwoGigabytes()
        {
            var file = Path.GetTempFileName();
            try
            {
                // Sparse: 4 GB and 10 bytes take no room on the disk.
                using (var stream = File.OpenWrite(file)) stream.SetLength((1L << 32) + 10);
                // The length is past the int range, and xUnit's Assert.Throws needs exactly
                // Exception, not a subclass.
                Assert.Throws<Exception>(() => MyFile.ReadBytes(file));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void JsonEscapesQuotesAndNeedsPairs()
        {
            // A quote in a value is escaped with a backslash, and every value is quoted, even 1.
            Assert.Equal("{\"a\":\"x\\\"y\",\"b\":\"1\"}", MyJsonTool.ArrayToJsonStr("a", "x\"y", "b", "1"));
            // Backslash, newline and tab must survive a round trip through a JSON parser.
            Assert.Equal("C:\\d\n\t", (string)JObject.Parse(MyJsonTool.ArrayToJsonStr("a", "C:\\d\n\t"))["a"]);
            // With an odd argument count the unpaired key is left out, giving {}.
            Assert.Equal("{}", MyJsonTool.ArrayToJsonStr("a"));
        }
    }

    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other test
    /// collection.
    /// </summary>
    [CollectionDefinition("CurrentDirectory", DisableParallelization = true)]
    public class CurrentDirectoryCollection
    {
    }

    [Collection("CurrentDirectory")]
    public class MiniblinkHostTests
    {
        [Fact]
        public void PageMethodsAreRegisteredAndAnswerThroughCallJsFunc()
        {
            // A view_x64.dll beside the program picks the Miniblink host.
            var folder = Path.Combine(Path.GetTempPath(), "ct2-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // An empty file is enough for the test.
            File.WriteAllBytes(Path.Combine(folder, "view_x64.dll"), new byte[0]);
            // Current directory and console output are process-wide, so both are saved here and
            // restored in finally.
            var oldFolder = Environment.CurrentDirectory;
            var oldOut = Console.Out;
            var output = new StringWriter();
            try
            {
                Environment.CurrentDirectory = folder;
                Console.SetOut(output);
                using (var form = new Form1())
                {
                    form.Show();
                    // Form1 registers itself as the object whose marked methods the page can call.
                    Assert.Same(form, form.Blink.JsFuncObject);
                    form.Copyright(null, "shown");
                    form.BlinkShowDevTools(null);
                    form.Hide();
                }
            }
            finally
            {
                Console.SetOut(oldOut);
                Environment.CurrentDirectory = oldFolder;
            }
            // Checked after the console is restored, on what the stub wrote while it was
            // redirected.
            Assert.Contains("Miniblink CallJsFunc: shown(Sample Devices Co., Ltd.)", output.ToString());
            Assert.Contains("Miniblink ShowDevTools", output.ToString());
        }
    }
}
