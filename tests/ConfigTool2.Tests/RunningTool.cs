/*
 * Starts the built program and a Python device script as child processes in a fresh temporary
 * folder, then drives the program over a websocket the way a page would. The constructor copies
 * the build, picks a free loopback port, writes it into the program's config, starts the device
 * script and waits for its link file to appear, then starts the program and retries until it
 * answers. Call sends a JSON request, a background reader thread queues each complete incoming
 * message, and Answer removes the first queued message for a given name. Dispose kills both
 * processes and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using MyTool;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ConfigTool2.Tests
{
    /// <summary>
    /// Runs the program as a user does: the built output folder copied to a temporary folder, the
    /// exe named ConfigTool2-ws.exe, the device stand-in on a pty, and a websocket client.
    /// </summary>
    public sealed class RunningTool : IDisposable
    {
        public readonly string Root = Path.Combine(Path.GetTempPath(), "ct2-" + Guid.NewGuid().ToString("N"));
        public readonly string Folder;
        public readonly string DeviceFolder;
        public readonly string Link;
        public readonly int Port;
        /// <summary>
        /// Filled by the device process's output handler, one line per output line, under a lock on
        /// this builder.
        /// </summary>
        public readonly StringBuilder DeviceOutput = new StringBuilder();
        private readonly Process device, program;
        private ClientWebSocket socket;
        private readonly List<string> messages = new List<string>();

        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "stubs", "rtu_device.py"))) dir = dir.Parent;
                return dir.FullName;
            }
        }

        public RunningTool(bool startProgram = true)
        {
            Folder = Path.Combine(Root, "app");
            DeviceFolder = Path.Combine(Root, "device");
            Link = Path.Combine(Root, "ttyUSB0");
            // BaseDirectory ends in the target framework folder, so its parent is the build
            // configuration: for …/bin/Release/net48/ this gives "Release".
            var configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
            MyFile.CopyDirectory(Path.Combine(RepoRoot, "src", "ConfigTool2", "bin", configuration, "net48"), Folder);
            File.Copy(Path.Combine(Folder, "ConfigTool2.exe"), Path.Combine(Folder, "ConfigTool2-ws.exe"), true);
            // Binding to port 0 makes the system choose an unused port, which is read back and
            // then released so the program can listen on it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The config folder must already exist in the copied build, since File.WriteAllText
            // does not create folders.
            File.WriteAllText(Path.Combine(Folder, "config", "config.ini"),
                "WebSocketIp=127.0.0.1\nWebSocketPort=" + Port + "\nCloseConnectWeb=true\nPagesPath=config/pages\n");

            device = Start("python3", Path.Combine(RepoRoot, "stubs", "rtu_device.py") + " " + Link + " " + DeviceFolder, Root);
            device.OutputDataReceived += (s, e) => { lock (DeviceOutput) DeviceOutput.AppendLine(e.Data); };
            device.BeginOutputReadLine();
            // The device script creates the link file only after it is listening, so the program
            // is not started before it exists.
            WaitFor(() => File.Exists(Link), "the device's link");
            if (!startProgram) return;

            program = Start("mono", "ConfigTool2-ws.exe", Folder);
            program.BeginOutputReadLine();
            // The page methods are joined only after the page is opened: retry until answered.
            WaitFor(() =>
            {
                try
                {
                    Connect();
                    Call("Copyright", "", "ready");
                    // Connect throws while the server is not yet listening, and Answer fails its
                    // assertion after 3 seconds; both are caught here so the whole attempt repeats
                    // until WaitFor's 30 seconds run out.
                    return Answer("ready", 3) != null;
                }
                catch (Exception)
                {
                    Thread.Sleep(300);
                    return false;
                }
            }, "the program's first answer");
        }

        private static Process Start(string file, string args, string folder)
        {
            var info = new ProcessStartInfo(file, args)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(RepoRoot, "stubs", "ptymodem.so");
            info.EnvironmentVariables["BROWSER"] = "true";
            Directory.CreateDirectory(folder);
            return Process.Start(info);
        }

        /// <summary>
        /// Checks the condition before each 50 ms sleep, so a condition that is already true
        /// returns at once; past the deadline the assertion fails the test.
        /// </summary>
        public static void WaitFor(Func<bool> done, string what, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        private void Connect()
        {
            // Each connection replaces the last one, and the previous socket is disposed so its
            // reader thread ends with an exception.
            socket?.Dispose();
            socket = new ClientWebSocket();
            socket.ConnectAsync(new Uri("ws://127.0.0.1:" + Port), CancellationToken.None).Wait();
            // The reader thread keeps its own socket rather than the field, so a later Connect
            // cannot make it read the new socket.
            var current = socket;
            new Thread(() =>
            {
                var buffer = new byte[65536];
                var message = new MemoryStream();
                try
                {
                    while (true)
                    {
                        var result = current.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                        if (result.MessageType == WebSocketMessageType.Close) return;
                        message.Write(buffer, 0, result.Count);
                        // A message can arrive in several frames; bytes build up in the stream
                        // until the final frame, and only then is the whole text queued.
                        if (!result.EndOfMessage) continue;
                        lock (messages)
                        {
                            messages.Add(Encoding.UTF8.GetString(message.ToArray()));
                            // Wakes any Answer call waiting in Monitor.Wait so it checks the new
                            // message.
                            Monitor.PulseAll(messages);
                        }
                        message.SetLength(0);
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public void Call(string method, string data, string successMethod = "ok", string errorMethod = "err")
        {
            // Serializes the anonymous type's member names as JSON keys, so Call("OpenPort", d,
            // "opened") sends
            // {"method":"OpenPort","data":d,"successMethod":"opened","errorMethod":"err"}.
            var text = JsonConvert.SerializeObject(new { method, data, successMethod, errorMethod });
            socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true,
                CancellationToken.None).Wait();
        }

        /// <summary>
        /// The data of the first message for the page function name; other messages stay.
        /// </summary>
        public string Answer(string name, int seconds = 15)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            lock (messages)
            {
                while (true)
                {
                    foreach (var message in messages)
                    {
                        string method, data;
                        // Replies are either JSON objects with method and data fields, or text of
                        // the form name:data, where "ready:abc" gives method "ready" and data
                        // "abc".
                        if (message.StartsWith("{"))
                        {
                            var obj = JObject.Parse(message);
                            method = (string)obj["method"];
                            data = (string)obj["data"];
                        }
                        else
                        {
                            method = message.Substring(0, message.IndexOf(':'));
                            data = message.Substring(message.IndexOf(':') + 1);
                        }
                        if (method != name) continue;
                        // Returning right after Remove keeps the foreach from going on over the
                        // changed list.
                        messages.Remove(message);
                        return data;
                    }
                    var left = (int)(end - DateTime.Now).TotalMilliseconds;
                    Assert.True(left > 0, "No answer to " + name);
                    // Releases the lock while waiting, so the reader thread can add messages; the
                    // loop then rescans the whole list.
                    Monitor.Wait(messages, left);
                }
            }
        }

        public string OpenDevice()
        {
            Call("OpenPort", "{\"com\":\"" + Link + "\",\"bps\":\"115200\"}", "opened");
            return Answer("opened");
        }

        public string DeviceFile(string name)
        {
            // The device reports each file it saves in its output, so this waits for that report;
            // only the file name part is used, so "x/log.bin" maps to log.bin in DeviceFolder.
            WaitFor(() => DeviceOutput.ToString().Contains(Path.GetFileName(name)), "the device to save " + name);
            return Path.Combine(DeviceFolder, Path.GetFileName(name));
        }

        public void Dispose()
        {
            socket?.Dispose();
            // program is null when the constructor ran with startProgram false; failures to kill
            // or wait are ignored so the temporary folder is still removed.
            foreach (var p in new[] { program, device })
            {
                try { p?.Kill(); p?.WaitForExit(5000); } catch (Exception) { }
            }
            try { Directory.Delete(Root, true); } catch (Exception) { }
        }
    }
}
