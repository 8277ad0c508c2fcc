/*
 * Hosts a local HTML configuration page and connects it to a serial port. On load it reads the
 * configuration, creates the serial helper and its senders, writes a script loader, and prepares
 * the command worker and socket list. It then picks one of three front ends from the executable
 * name: a Miniblink control, the built-in WebBrowser, or an external browser talking to a Fleck
 * websocket server. Page calls come in through the script bridge, or as JSON websocket messages
 * passed to JsInvoke, and replies go back through InvokeWebMethod. Command lists run on a
 * BackgroundWorker that sends one line, then waits up to cmdExecTimeout for ReceivedNewLine to see
 * an OK or error line before sending the next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Fleck;
using Miniblink;
using MyTool;
using Newtonsoft.Json;

namespace ConfigTool2
{
    [ComVisible(true)]
    public partial class Form1 : Form
    {
        /// <summary>
        /// Set only in blink mode and null otherwise; InvokeWebMethod uses a non-null value to mean
        /// an embedded page is present.
        /// </summary>
        public MiniblinkBrowser Blink{ get; set; }
        /// <summary>
        /// Created by InitSerialPort before any other setup step; partFile and ymodem both write
        /// through its SendData.
        /// </summary>
        private MySerialPortHelper mySerial;
        private JsMethodTool jsTool = null;
        private BackgroundWorker CmdExecuter = new BackgroundWorker();
        /// <summary>
        /// lastCmd and lastCmdOk form a handshake between threads: the worker clears lastCmdOk
        /// after each send, and ReceivedNewLine sets it again on the UI thread when a reply line
        /// arrives.
        /// </summary>
        public static string lastCmd = null;
        public static bool lastCmdOk = true;
        /// <summary>
        /// Milliseconds. The worker polls every 10 ms, so 5000 allows up to 500 polls before it
        /// moves on; SetCmdExecTimeout replaces it with seconds times 1000.
        /// </summary>
        public static int cmdExecTimeout = 5000;//Cmd execute timeout
        /// <summary>
        /// Null until InitWebsocket runs. Fleck callback threads and the UI thread both touch it,
        /// so every access locks the list itself.
        /// </summary>
        private List<IWebSocketConnection> allSockets = null;
        /// <summary>
        /// Stops StartWebsocket from creating a second server on the same address.
        /// </summary>
        private bool websocketOpened = false;
        private WebSocketServer server;
        /// <summary>
        /// The external browser started by UseBrowser, kept so RestartWeb can kill it and launch it
        /// again.
        /// </summary>
        private Process webProcess = null;
        private SendPartFile partFile;

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The order matters. InitSerialPort must run before partFile and ymodem are built, because
        /// both capture mySerial.SendData. InitWebsocket must run before UseBrowser, because
        /// StartWebsocket fills allSockets. InitJsTool runs last, once its target browser exists.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            SysData.InitConfig();
            InitSerialPort();
            InitPageLoader();
            InitCmdWorker();
            InitWebsocket();

            // Both senders are bound to the same serial port, so a part-file send and a Ymodem
            // transfer share one output stream.
            partFile = new SendPartFile(new SendPartFile.SendDataHandler(mySerial.SendData));
            ymodem = new Ymodem(new Ymodem.SendBytesHandler(mySerial.SendData));
            switch (GetAppTypeByExeName())
            {
                case "blink":
                    InitBlinkBrowser();
                    InitJsTool(Blink);
                    Blink.RegisterJsFunc(this);
                    break;
                // A null msg leaves createWeb true, so this starts the server and opens index.html
                // externally. jsTool is still null here, but that is harmless: webBrowser1 is
                // hidden and Blink is null, so InvokeWebMethod skips the page call, and a null
                // method sends nothing to sockets.
                case "websocket":
                    UseBrowser(null, null, null);
                    InitJsTool(webBrowser1);
                    break;
                default:
                    InitWebBrowser();
                    InitJsTool(webBrowser1);
                    break;
            }
        }

        private void InitBlinkBrowser()
        {
            // Fills the form. The designer's webBrowser1 stays hidden in this mode.
            Blink = new MiniblinkBrowser() {Dock = DockStyle.Fill};
            this.Controls.Add(Blink);
            Blink.LoadUri(Application.StartupPath + "/config/index.html");
        }

        /// <summary>
        /// Text after the first dash in the executable name chooses the mode. For example,
        /// "ConfigTool2-ws" gives "ws", which maps to "websocket". An unknown suffix such as
        /// "-test" is returned unchanged, and Form1_Load's default branch then uses the WebBrowser.
        /// With no dash, the result is "blink" when either view DLL exists, and "webBrowser"
        /// otherwise.
        /// </summary>
        private string GetAppTypeByExeName()
        {
            string[] types = new string[] {"webBrowser", "blink", "websocket"};
            string defaultValue = types[0];
            string exeName = MyTools.GetApplicationExeName(this);
            if (exeName.IndexOf("-") != -1)
            {
                defaultValue = exeName.Substring(exeName.IndexOf("-") + 1);
                defaultValue = defaultValue.Trim();
                // The two-letter and one-letter suffixes are compared case-insensitively. The
                // non-ASCII suffix is compared exactly and also maps to blink.
                if (defaultValue.ToLower().Equals("wb")) defaultValue = types[0];
                else if (defaultValue.ToLower().Equals("b")) defaultValue = types[1];
                else if (defaultValue.Equals("副本")) defaultValue = types[1];
                else if (defaultValue.ToLower().Equals("ws")) defaultValue = types[2];
            }
            else
            {
                // Checked only when the name has no dash; an explicit suffix always wins over file
                // detection.
                if(MyTool.MyFile.IsExist("view_x64.dll") || MyTool.MyFile.IsExist("view_x86.dll"))
                {
                    defaultValue = types[1];
                }
            }
            return defaultValue;
        }

        private void InitWebsocket()
        {
            // Fleck writes its debug-level log output from here on.
            FleckLog.Level = LogLevel.Debug;
            allSockets = new List<IWebSocketConnection>();
        }

        /// <summary>
        /// Writes a script that document.write's one script tag per .js file in the configured
        /// pages folder, so the page picks up every script in that folder without listing them. Any
        /// failure, such as a missing key or folder, is swallowed, and the loader file is left as
        /// it was.
        /// </summary>
        private void InitPageLoader()
        {
            try
            {
                string pagesPath = MyTool.MyTools.GetDictionaryValue(SysData.configMap, "PagesPath");
                DirectoryInfo dir = new DirectoryInfo(pagesPath);
                FileInfo[] files = dir.GetFiles();
                StringBuilder builder = new StringBuilder();

                foreach (FileInfo item in files)
                {
                    // Only files whose lower-cased extension equals Strings.EXTENSION_JS are
                    // included.
                    if (item.Extension.ToLower() == Strings.EXTENSION_JS)
                    {
                        builder.Append("document.write('");
                        // Removes every "config/" so the src is relative to index.html inside
                        // config. For example, "config/pages" becomes "pages/", which yields
                        // <script src="pages/a.js"></script>.
                        string path = pagesPath.Replace("config/", "");
                        path += path.EndsWith("/") ? "" : "/";
                        builder.Append("<script src=\"" + path);
                        builder.Append(item.Name);
                        builder.Append("\"></script>');\n");
                    }
                }

                File.WriteAllText(Strings.PATH_PAGELOADER, builder.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Registers the methods the page, or a websocket message, can call by name. obj is either
        /// webBrowser1 or Blink, whichever hosts the page in this mode.
        /// </summary>
        private void InitJsTool(object obj)
        {
            jsTool = new JsMethodTool(obj);
            jsTool.AddMethod("Copyright", Copyright);
            jsTool.AddMethod("SetTitle", SetTitle);
            jsTool.AddMethod("GetUseablePorts", GetUseablePorts);
            jsTool.AddMethod("OpenPort", OpenPort);
            jsTool.AddMethod("ClosePort", ClosePort);
            jsTool.AddMethod("SendData", SendData);
            jsTool.AddMethod("SendCmds", SendCmds);
            jsTool.AddMethod("SendFile", SendFile);
            jsTool.AddMethod("SendYmodem", SendYmodem);
            jsTool.AddMethod("YmodemCancel", YmodemCancel);
            jsTool.AddMethod("CreateSumFile", CreateSumFile);
            jsTool.AddMethod("LoadConfigFile", LoadConfigFile);
            jsTool.AddMethod("CancelAfterCmds", CancelAfterCmds);
            jsTool.AddMethod("SaveCmdsToFile", SaveCmdsToFile);
            jsTool.AddMethod("SaveFile", SaveFile);
            jsTool.AddMethod("SetCmdExecTimeout", SetCmdExecTimeout);
            jsTool.AddMethod("SetPortBps", SetPortBps);
            jsTool.AddMethod("UseBrowser", UseBrowser);
            jsTool.AddMethod("RestartWeb", RestartWeb);
            jsTool.AddMethod("GetFileDataSum", GetFileDataSum);
            jsTool.AddMethod("BlinkShowDevTools", BlinkShowDevTools);
            jsTool.AddMethod("ChooseFile", ChooseFile);
        }

        private void StartWebsocket()
        {
            if (websocketOpened) return;
            try
            {
                // Listens on the address and port from SysData; UseBrowser may have changed the
                // port just before this call.
                server = new WebSocketServer(string.Format("ws://{0}:{1}", SysData.websocketIp, SysData.websocketPort));
                server.Start(socket =>
                {
                    socket.OnOpen = () =>
                    {
                        // Only the page opened from its file (origin "null" or file://) or a client
                        // that sends no origin may call the page methods; a web site may not.
                        string origin = socket.ConnectionInfo.Origin;
                        if (string.IsNullOrEmpty(origin) || origin == "null" || origin.StartsWith("file://"))
                        {
                            // Accepted sockets join the broadcast list under the lock; rejected
                            // ones are closed and never added.
                            lock (allSockets) allSockets.Add(socket);
                        }
                        else
                        {
                            socket.Close();
                        }
                    };
                    socket.OnClose = () =>
                    {
                        lock (allSockets) allSockets.Remove(socket);
                        if (allSockets.Count < 1 && !webBrowser1.Visible)
                        {
                        }
                    };
                    socket.OnMessage = message =>
                    {
                        // Messages from sockets that were never accepted, or have already closed,
                        // are dropped. The check is done under the same lock.
                        lock (allSockets) if (!allSockets.Contains(socket)) return;
                        DealWebsocketMsg(message);
                    };
                });
                // Set only after Start returns without throwing. On failure a message box shows,
                // and the flag stays false, so a later call tries again.
                websocketOpened = true;
            }
            catch (Exception ex)
            {
                MyTools.ShowMsgBox(ex.Message);
            }
        }
        /// <summary>
        /// Clears the flag even when no server exists, so the next StartWebsocket builds a fresh
        /// server.
        /// </summary>
        private void CloseWebSocket()
        {
            if (server != null && websocketOpened)
            {
                server.Dispose();
            }
            websocketOpened = false;
        }
        /// <summary>
        /// Use websocket with web browser
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="successMethod"></param>
        /// <param name="errorMethod"></param>
        [JsFunc]
        public void UseBrowser(string msg, string successMethod, string errorMethod)
        {
            // Reports "ip:port" to successMethod, so an external page knows where to connect.
            try
            {
                bool createWeb = true;
                // msg is JSON such as {"port":"9000","createWeb":"true"}. A port of 0 keeps the
                // current one. createWeb is true only for the exact text "true"; when msg is null
                // it defaults to true.
                if (msg != null)
                {
                    Dictionary<string, string> map = JsonConvert.DeserializeObject<Dictionary<string, string>>(msg);
                    int port = MyTools.GetDictionaryIntValue(map, "port");
                    SysData.websocketPort = port == 0 ? SysData.websocketPort : port;
                    createWeb = map.ContainsKey("createWeb") && map["createWeb"] == "true";
                }

                StartWebsocket();
                if (createWeb)
                {
                    // Minimizes this window while the external browser shows the page; the process
                    // handle is kept for RestartWeb.
                    WindowState = FormWindowState.Minimized;
                    webProcess = MyTools.OpenWeb(Application.StartupPath + "/config/index.html");
                }
                InvokeWebMethod(successMethod, MyTools.GetIPv4() + ":" + SysData.websocketPort);
            }
            catch (Exception e)
            {
                // A null errorMethod means there is no page callback, so the error is shown in a
                // message box instead.
                if (errorMethod != null)
                {
                    InvokeWebMethod(errorMethod, e.Message);
                }
                else
                {
                    MyTools.ShowMsgBox(e.Message);
                }
            }
        }
        [JsFunc]
        public void RestartWeb(string msg, string successMethod, string errorMethod)
        {
            // Does nothing, and sends no reply, unless UseBrowser earlier launched an external
            // browser.
            if(webProcess != null)
            {
                try
                {
                    if (!webProcess.HasExited) webProcess.Kill();
                    webProcess = MyTools.OpenWeb(Application.StartupPath + "/config/index.html");
                    InvokeWebMethod(successMethod, MyTools.GetIPv4() + ":" + SysData.websocketPort);
                }
                catch (Exception e)
                {
                    InvokeWebMethod(errorMethod, e.Message);
                }
            }
        }

        /// <summary>
        /// Expects JSON with "method", plus optional "data", "successMethod" and "errorMethod". A
        /// missing "method" key throws and ends in the message box. This runs on a Fleck thread, so
        /// the box is shown through Invoke on the UI thread.
        /// </summary>
        private void DealWebsocketMsg(string message)
        {
            try
            {
                Dictionary<string, string> msgMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(message);
                string data = MyTools.GetDictionaryValue(msgMap, "data");
                string successMethod = MyTools.GetDictionaryValue(msgMap, "successMethod");
                string errorMethod = MyTools.GetDictionaryValue(msgMap, "errorMethod");
                JsInvoke(msgMap["method"], data, successMethod, errorMethod);
            }
            catch (Exception msgEx)
            {
                this.Invoke(new Action(() => { MyTools.ShowMsgBox(msgEx.Message); }));
            }
        }
        
        /// <summary>
        /// WEB GetFileDataSum
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="successMethod"></param>
        /// <param name="errorMethod"></param>
        [JsFunc]
        public void GetFileDataSum(string msg, string successMethod, string errorMethod)
        {
            try
            {
                // The reply is the sum as decimal text.
                long sum = partFile.getFileDataSum(msg);
                InvokeWebMethod(successMethod, sum.ToString());
            }
            catch (Exception ex)
            {
                InvokeWebMethod(errorMethod, ex.Message);
            }
        }

        [JsFunc]
        public void BlinkShowDevTools(string msg, string successMethod = null, string errorMethod = null)
        {
            Blink?.ShowDevTools();
        }

        /// <summary>
        /// WEB CreateSumFile
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="successMethod"></param>
        /// <param name="errorMethod"></param>
        [JsFunc]
        public void CreateSumFile(string msg, string successMethod, string errorMethod)
        {
            try
            {
                // msg is JSON with "infile" and "outfile". The input bytes are written to outfile
                // with the bytes of their sum appended, and the reply gives the path and the sum.
                Dictionary<string, string> param = JsonConvert.DeserializeObject<Dictionary<string, string>>(msg);
                byte[] bytes = MyFile.ReadBytes(param["infile"]);
                long sum = partFile.getBytesSum(bytes);
                bytes = MyTools.BytesPlusBytes(bytes, MyTools.LongToBytes(sum));
                MyFile.Write(param["outfile"], bytes);
                InvokeWebMethod(successMethod, MyJsonTool.ArrayToJsonStr(new string[] { "outfile", param["outfile"], "sum", sum.ToString() }));
            }
            catch (Exception ex)
            {
                InvokeWebMethod(errorMethod, ex.Message);
            }
        }

        /// <summary>
        /// WEB SendFile
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="successMethod"></param>
        /// <param name="errorMethod"></param>
        [JsFunc]
        public void SendFile(string msg, string successMethod, string errorMethod)
        {
            // A request carrying an "index" key first drops any bytes still queued for output, so
            // this part starts on a clean buffer.
            if (msg.Contains("\"index\""))
            {
                mySerial.serialPort.DiscardOutBuffer();
            }

            try
            {
                // The reply is whatever progress text partFile returns for this part.
                string curPercent = partFile.SendFile(msg);
                InvokeWebMethod(successMethod, curPercent);
            }
            catch (Exception ex)
            {
                InvokeWebMethod(errorMethod, ex.Message);
            }
        }

        /// <summary>
        /// web send file by ymodem protocol 
        /// </summary>
        /// <param name="msg">{"filename":"xx","data":"xx"}</param>
        /// <param name="msgCallBack">{"fnName":"fnname","isOk":"true or false"}</param>
        /// <param name="notUse">null</param>
        [JsFunc]
        public void SendYmodem(string msg, string msgCallBack, string notUse)
        {
            // Only "filename" is read from msg. Progress and results come back through
            // YmodemMsgFun, and exceptions are sent to the same msgCallBack with an "Exception:"
            // prefix.
            try
            {
                Dictionary<string, string> msgMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(msg);
                ymodem.SendFile(msgMap["filename"], YmodemMsgFun, msgCallBack);
            }
            catch (Exception ex)
            {
                InvokeWebMethod(msgCallBack, "Exception:" + ex.Message);
            }
        }

        [JsFunc]
        public void YmodemCancel(string msg, string msgCallBack, string notUse)
        {
            try
            {
                // Setting the state to NONE also makes DataReceived stop feeding incoming bytes to
                // the transfer.
                ymodem.State = Ymodem.YmodemState.YMODEM_STATE_NONE;
            }
            catch (Exception ex)
            {
                InvokeWebMethod(msgCallBack, "Exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Created in Form1_Load; DataReceived checks it for null because serial data can arrive
        /// earlier.
        /// </summary>
        private Ymodem ymodem;

        [JsFunc]
        public void SetPortBps(string msg, string successMethod, string errorMethod)
        {
            try
            {
                // Non-numeric text makes int.Parse throw, and the message goes to errorMethod. The
                // success reply reads the rate back from the port.
                mySerial.serialPort.BaudRate = int.Parse(msg);
                InvokeWebMethod(successMethod, mySerial.serialPort.BaudRate.ToString());
            }
            catch (Exception ex)
            {
                InvokeWebMethod(errorMethod, ex.Message);
            }
        }

        /// <summary>
        /// The single path for replies. When an embedded page exists, the JS call is marshalled to
        /// the UI thread with Invoke, because callers include the worker, serial and Fleck threads.
        /// Every accepted socket then gets the same event. Serial events go out as
        /// "dataReceived:text" or "newLineReceived:text". Other named methods go out as
        /// "method:{json}" when data already starts with "{". Otherwise they are wrapped, so method
        /// "onOk" with data "Set ok." becomes {"method":"onOk","data":"Set ok."}. A null or empty
        /// method sends nothing to sockets.
        /// </summary>
        private void InvokeWebMethod(string method, string data)
        {
            if (webBrowser1.Visible || Blink != null)
            {
                this.Invoke(new Action(() =>
                {
                    jsTool.InvokeWebJsMethod(method, data);
                }));
            }

            if (allSockets != null)
            {
                lock (allSockets)
                {
                    for (int i = 0; i < allSockets.Count; i++)
                    {
                        if (method == "dataReceived")
                        {
                            allSockets[i].Send("dataReceived:" + data);
                        }
                        else if (method == "newLineReceived")
                        {
                            allSockets[i].Send("newLineReceived:" + data);
                        }
                        else if (!string.IsNullOrEmpty(method))
                        {
                            string sendData = null;
                            if (data.StartsWith("{"))
                            {
                                sendData = method + ":" + data;
                            }
                            else
                            {
                                sendData = MyJsonTool.ArrayToJsonStr(new string[] {"method", method, "data", data});
                            }
                            allSockets[i].Send(sendData);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// WEB Copyright
        /// </summary>
        [JsFunc]
        public void Copyright(string msg, string successMethod = null, string errorMethod = null)
        {
            // With no successMethod, the text is shown through the page's "alert".
            InvokeWebMethod(successMethod == null ? "alert" : successMethod, "Sample Devices Co., Ltd.");
        }

        [JsFunc]
        public void SetTitle(string msg, string successMethod = null, string errorMethod = null)
        {
            // Changes the window caption, then echoes the same text back to the page.
            this.Text = msg;
            InvokeWebMethod(successMethod, msg);
        }

        [JsFunc]
        public void SetCmdExecTimeout(string msg, string successMethod, string errorMethod)
        {
            try
            {
                // Input is in seconds, so "3" gives 3000 ms, or 300 polls of 10 ms. The worker
                // reads this value before each command, so a running list picks up the change.
                cmdExecTimeout = int.Parse(msg) * 1000;//second
                InvokeWebMethod(successMethod, "Set ok.");
            }
            catch (Exception ex)
            {
                InvokeWebMethod(errorMethod, ex.Message);
            }
        }

        [JsFunc]
        public void SaveFile(string filename, string data, string errorMethod)
        {
            try
            {
                this.saveFileDialog1.FileName = filename;
                if (this.saveFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    MyFile.Write(this.saveFileDialog1.FileName, data, false, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                InvokeWebMethod(errorMethod, ex.Message);
            }
        }

        [JsFunc]
        public void SaveCmdsToFile(string data, string successMethod, string errorMethod)
        {
            try
            {
                // The default name is the fixed prefix, then a yyyyMMdd-HHmm timestamp, then the
                // .txt extension.
                this.saveFileDialog1.FileName = Strings.FILE_SAVEWHEAD + MyTools.GetNowDateString("yyyyMMdd-HHmm") + Strings.EXTENSION_TXT;
                if (this.saveFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    MyFile.Write(this.saveFileDialog1.FileName, data, false, Encoding.UTF8);
                    // Backslashes become forward slashes in the reported path.
                    InvokeWebMethod(successMethod, MyJsonTool.ArrayToJsonStr(new string[] { "filename", this.saveFileDialog1.FileName.Replace("\\", "/")}));
                }
            }
            catch (Exception ex)
            {
                InvokeWebMethod(errorMethod, ex.Message);
            }
        }

        /// <summary>
        /// Cancellation lets CancelAfterCmds stop a list part way through. Progress reports carry
        /// the page callback name, so CmdExecuterProgressChanged knows whom to notify.
        /// </summary>
        private void InitCmdWorker()
        {
            CmdExecuter.WorkerSupportsCancellation = true;
            CmdExecuter.WorkerReportsProgress = true;
            CmdExecuter.ProgressChanged += new ProgressChangedEventHandler(CmdExecuterProgressChanged);
            CmdExecuter.RunWorkerCompleted += new RunWorkerCompletedEventHandler(CmdExecuteCompleted);
            CmdExecuter.DoWork += new DoWorkEventHandler(CmdExecuterWork);
        }
        
        /// <summary>
        /// Runs off the UI thread. The argument map comes from SendCmdsInBackground, and its
        /// "method" entry is the page callback for progress.
        /// </summary>
        private void CmdExecuterWork(object sender, DoWorkEventArgs e)
        {
            Dictionary<string, object> map = (Dictionary<string, object>)e.Argument;
            List<string> cmds = (List<string>)map["cmds"];
            string processChangedMethod = map["method"].ToString();

            for (int i = 0; i < cmds.Count; i++)
            {
                // Checked before each command, so a cancel stops the list before the next send.
                // Progress 0 tells the page the list has stopped.
                if (CmdExecuter.CancellationPending)
                {
                    e.Cancel = true;
                    CmdExecuter.ReportProgress(0, processChangedMethod);
                    return;
                }

                //Wait for the reply to the previous command
                for (int expire = cmdExecTimeout / 10; !lastCmdOk && expire > 0; expire--)
                {
                    System.Threading.Thread.Sleep(10);
                }
                // Stored without newlines; commands loaded from a file carry a trailing "\n".
                lastCmd = cmds[i].Replace("\n","");
                lastCmdOk = false;
                mySerial.SendData(cmds[i]);
                // Integer percentage. For 3 commands this gives 33, 66 and then 100. The list ends
                // once the last command is sent, without waiting for its reply.
                CmdExecuter.ReportProgress((i + 1) * 100 / cmds.Count, processChangedMethod);
            }
        }

        private void CmdExecuteCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
        }

        private void CmdExecuterProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // UserState holds the callback name and the percentage is sent as text.
            InvokeWebMethod(e.UserState.ToString(), e.ProgressPercentage.ToString());
        }

        private void YmodemMsgFun(string msg)
        {
            // Ymodem reports arrive as JSON; only those with both "method" and "data" reach the
            // page, and others are ignored.
            Dictionary<string, string> msgMap = JsonConvert.DeserializeObject<Dictionary<string, string>>(msg);
            if (msgMap != null && msgMap.ContainsKey("method") && msgMap.ContainsKey("data"))
            {
                InvokeWebMethod(msgMap["method"], msgMap["data"]);
            }
        }

        private void InitSerialPort()
        {
            // The helper gets three hooks: raw bytes, whole lines, and port status.
            mySerial = new MySerialPortHelper(new SerialPort(), new MySerialPortHelper.DataReceivedDelegate(DataReceived));
            mySerial.updateComStatus += new MySerialPortHelper.UpdateComStatusDelegate(UpdateComStatus);
            mySerial.receivedNewLine += new MySerialPortHelper.ReceivedNewLineDelegate(ReceivedNewLine);
        }

        private void ReceivedNewLine(string line)
        {
            // Marshalled to the UI thread so lastCmdOk and the page call run there.
            this.Invoke(new EventHandler(delegate
            {
                //To: received reply when send cmd.
                if (lastCmd != null)
                {
                    // Either an OK or an error line counts as the reply, so an error does not stop
                    // the list; it only releases the wait. Lines are checked only once a command
                    // list has sent something.
                    if (line.StartsWith(Strings.CMD_ERR) || line.StartsWith(Strings.CMD_OK))
                    {
                        lastCmdOk = true;
                    }
                }
                InvokeWebMethod("newLineReceived", line);
            }));
        }

        private void UpdateComStatus(bool status)
        {
        }
        /// <summary>
        /// Each raw chunk goes to the page as text decoded with Encoding.Default, the system code
        /// page. The same bytes also go to the Ymodem transfer while one is active.
        /// </summary>
        private void DataReceived(byte[] data)
        {
            try
            {
                this.Invoke(new EventHandler(delegate
                {
                    InvokeWebMethod("dataReceived", Encoding.Default.GetString(data));
                }));

                if (ymodem != null && ymodem.State != Ymodem.YmodemState.YMODEM_STATE_NONE)
                {
                    ymodem.RecvSerialData(data);
                }
            }
            catch (Exception e)
            {
                // Errors are only written to the console; the serial callback keeps running.
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// WEB CancelAfterCmds
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="successMethod"></param>
        /// <param name="errorMethod"></param>
        [JsFunc]
        public void CancelAfterCmds(string msg, string successMethod, string errorMethod)
        {
            // Only requests the stop, which takes effect before the next command. "Canceled" is
            // reported at once, even when no list is running.
            CmdExecuter.CancelAsync();
            InvokeWebMethod(successMethod, "Canceled");
        }

        /// <summary>
        /// WEB LoadConfigFile
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="successMethod"></param>
        /// <param name="errorMethod"></param>
        [JsFunc]
        public void LoadConfigFile(string msg, string successMethod, string errorMethod)
        {
            // The callbacks ride in the dialog's Tag because openFileDialog1_FileOk only receives
            // the dialog as its sender.
            Dictionary<string, object> map = new Dictionary<string, object>();
            map["successMethod"] = successMethod;
            map["errorMethod"] = errorMethod;
            this.openFileDialog1.Tag = map;
            // Modal: the file's commands are queued from the FileOk handler before this call
            // returns.
            this.openFileDialog1.ShowDialog();
        }

        /// <summary>
        /// WEB SendCmds
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="successMethod"></param>
        /// <param name="errorMethod"></param>
        [JsFunc]
        public void SendCmds(string msg, string successMethod, string errorMethod)
        {
            // msg is a JSON array of command strings, sent as given; unlike loaded files, no "\n"
            // is appended here.
            var cmds = JsonConvert.DeserializeObject<List<string>>(msg);
            if (CmdExecuter.IsBusy)
            {
                InvokeWebMethod(errorMethod, "System is busy!");
            }
            else
            {
                SendCmdsInBackground(cmds, successMethod);
            }
        }

        /// <summary>
        /// Resets the handshake so the worker sends the first command without waiting.
        /// </summary>
        private void SendCmdsInBackground(List<string> cmds, string processChangedMethod)
        {
            lastCmd = null;
            lastCmdOk = true;
            var map = new Dictionary<string, object>();
            map["cmds"] = cmds;
            map["method"] = processChangedMethod;
            CmdExecuter.RunWorkerAsync(map);
        }
        /// <summary>
        /// WEB ClosePort
        /// </summary>
        [JsFunc]
        public void ClosePort(string msg, string successMethod, string errorMethod)
        {
            // The reply still reports the port name, with state "false" once the port is closed.
            mySerial.closePort();
            ComPortStateChanged(successMethod);
        }

        /// <summary>
        /// WEB SendData
        /// </summary>
        [JsFunc]
        public void SendData(string msg, string successMethod, string errorMethod)
        {
            // The reply data is empty: sockets receive {"method":...,"data":""}.
            bool isOk = mySerial.SendData(msg);
            InvokeWebMethod(isOk ? successMethod : errorMethod, string.Empty);
        }
        /// <summary>
        /// WEB OpenPort {"com":"COM22","bps":"xx"}
        /// </summary>
        [JsFunc]
        public void OpenPort(string msg, string successMethod, string errorMethod)
        {
            try
            {
                // The port is closed first so new settings apply. A "bps" value is turned into an
                // int with 9600 passed as the fallback. A missing key throws, and the error goes
                // to errorMethod, or to "alert" when none is given.
                var map = JsonConvert.DeserializeObject<Dictionary<string, string>>(msg);
                mySerial.closePort();
                mySerial.serialPort.BaudRate = MyTools.GetIntNumber(map["bps"], 9600);
                mySerial.OpenPort(map["com"]);
                ComPortStateChanged(successMethod);
            }
            catch (Exception ex)
            {
                InvokeWebMethod(errorMethod == null ? "alert" : errorMethod, ex.Message);
            }
        }

        private void ComPortStateChanged(string successMethod)
        {
            // Sends JSON like {"com":"COM3","state":"true"}, with the state read from the port
            // itself.
            InvokeWebMethod(successMethod, MyJsonTool.ArrayToJsonStr(new string[] { "com", mySerial.serialPort.PortName, "state", mySerial.IsPortOpen() ? "true" : "false" }));

        }

        /// <summary>
        /// WEB GetUseablePorts
        /// </summary>
        [JsFunc]
        public void GetUseablePorts(string msg, string successMethod = null, string errorMethod = null)
        {
            string[] portStrs = mySerial.GetPortNames();
            // Comma-separated, for example "COM1,COM3"; an empty array gives an empty string.
            string portnames = string.Join(",", portStrs);
            InvokeWebMethod(successMethod, portnames);
        }

        /// <summary>
        /// WEB ChooseFile
        /// </summary>
        [JsFunc]
        public void ChooseFile(string msg, string successMethod, string errorMethod)
        {
            // Same Tag hand-off as LoadConfigFile, but for openFileDialog2.
            Dictionary<string, object> map = new Dictionary<string, object>();
            map["successMethod"] = successMethod;
            map["errorMethod"] = errorMethod;
            this.openFileDialog2.Tag = map;
            this.openFileDialog2.ShowDialog();
        }

        private void openFileDialog2_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Dictionary<string, object> map = (Dictionary<string, object>)((FileDialog)sender).Tag;
            try
            {
                var filename = this.openFileDialog2.FileName;
                // The reply is the path and the byte length joined by "|", for example
                // "D:\fw.bin|20480".
                InvokeWebMethod(map["successMethod"].ToString(), filename + "|" + new FileInfo(filename).Length);
            }
            catch (Exception ex)
            {
                InvokeWebMethod(map["errorMethod"].ToString(), ex.Message);
            }
        }

        /// <summary>
        /// 调用网页中的js方法
        /// </summary>
        /// <param name="method">js 方法名</param>
        /// <param name="data">数据</param>
        /// <param name="successMethod">成功时调用的JS方法</param>
        /// <param name="errorMethod">出错时调用的JS方法</param>
        public void JsInvoke(string method, string data, string successMethod = null, string errorMethod = null)
        {
            // Websocket messages reach the registered methods through this, with the callback
            // names forwarded unchanged.
            jsTool.ExecuteJsMethod(method, data, successMethod, errorMethod);
        }

        private void InitWebBrowser()
        {
            string urlPath = Application.StartupPath + "/config/index.html";
            // The class is marked ComVisible so the page's script can call these methods through
            // window.external.
            webBrowser1.ObjectForScripting = this;
            webBrowser1.Navigate(urlPath);
            webBrowser1.Visible = true;
            // Subscribed after Navigate; that is in time because navigation completes
            // asynchronously.
            this.webBrowser1.DocumentCompleted += WebBrowser1_DocumentCompleted;
        }

        private void WebBrowser1_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            // Every completed load, including reloads, closes the port, so the page always starts
            // with the port closed.
            mySerial.closePort();
        }

        private void openFileDialog1_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Dictionary<string, object> map = (Dictionary<string, object>)((FileDialog)sender).Tag;
            try
            {
                var filename = this.openFileDialog1.FileName;
                // Lines come from MyFile.ReadLines with the "//" marker and true passed through.
                List<string> cmds = MyFile.ReadLines(filename, "//", true);
                for (int i = 0; i < cmds.Count; i++)
                {
                    // The newline makes each line a complete command for the device; the worker
                    // strips it again for lastCmd.
                    cmds[i] += "\n";
                }
                SendCmdsInBackground(cmds, map["successMethod"].ToString());
            }
            catch (Exception ex)
            {
                InvokeWebMethod(map["errorMethod"].ToString(), ex.Message);
            }
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                // When configured, the page is told the window is closing, with the close reason.
                // Any failure is ignored so that closing still goes ahead.
                if (SysData.closeConnectWeb)
                {
                    InvokeWebMethod("closeWindow", e.CloseReason.ToString());
                }
            }
            catch (Exception ) { }
            if (mySerial != null && mySerial.IsPortOpen())
            {
                mySerial.closePort();
            }
            // After the port is closed, MyTools.StopProcess is called with the application's
            // product name.
            MyTool.MyTools.StopProcess(Application.ProductName);
        }
        /// <summary>
        /// Win32 import that brings the window with the given handle to the foreground.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern bool SwitchToThisWindow(IntPtr hWnd, bool fAltTab);
    }
}
