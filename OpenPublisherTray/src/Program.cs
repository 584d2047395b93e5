/*
 * Runs a system-tray icon that a local peer drives over TCP with newline-delimited JSON commands.
 * The port and an optional parent process id come from the command line. A background thread reads
 * commands and passes each UI change to the main thread through a hidden control's BeginInvoke.
 * Left clicks and menu clicks go back to the peer as JSON lines, with writes serialized by a lock.
 * A "remove" command, a closed or failed connection, or the parent process exiting all lead to
 * SafeExit, which runs Cleanup on the UI thread and then ends the message loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace OpenPublisherTray {
    internal static class Program {
        private static readonly object _writeLock = new object();
        /// <summary>
        /// Volatile because it is set from the IPC thread, the watchdog, or the Process.Exited
        /// handler (which may run on a thread-pool thread), and read on other threads.
        /// </summary>
        private static volatile bool _exiting = false;
        private static Control _uiInvoker;
        private static NotifyIcon _tray;
        private static int _parentPid = 0;
        private static Process _parentProc = null;
        private static TcpClient _client;
        private static StreamWriter _writer;

        [STAThread]
        private static void Main(string[] args) {
            int port = 0;
            string iconArg = "";
            if (args != null) {
                foreach (var a in args) {
                    if (string.IsNullOrEmpty(a)) continue;
                    // A failed TryParse writes 0, so "--port=abc" or a missing --port leaves port
                    // at 0 and the process returns before any UI is created.
                    if (a.StartsWith("--port=")) int.TryParse(a.Substring(7), out port);
                    else if (a.StartsWith("--pid=")) int.TryParse(a.Substring(6), out _parentPid);
                    else if (a.StartsWith("--icon=")) iconArg = a.Substring(7).Trim('"');
                }
            }
            if (port <= 0) return;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 专用不可见 UI 线程调度器
            _uiInvoker = new Control();
            // Reading Handle creates the window on this thread, so later BeginInvoke calls from
            // the IPC thread run here. InvokeUI and SafeExit check IsHandleCreated before relying
            // on it.
            IntPtr h = _uiInvoker.Handle; // 强制创建句柄

            _tray = new NotifyIcon();
            _tray.Text = "OpenPublisher";

            // 嵌入资源：tray_inappv5.ico
            try {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("tray_inappv5.ico")) {
                    if (s != null) _tray.Icon = new Icon(s);
                }
            } catch {}

            // Icon fallback order is the embedded resource, then the --icon file, then the
            // executable's associated icon, then SystemIcons.Application.
            if (_tray.Icon == null) {
                try {
                    if (!string.IsNullOrEmpty(iconArg) && File.Exists(iconArg)) {
                        _tray.Icon = new Icon(iconArg);
                    } else {
                        _tray.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location) ?? SystemIcons.Application;
                    }
                } catch {
                    try { _tray.Icon = SystemIcons.Application; } catch {}
                }
            }

            _tray.ContextMenuStrip = new ContextMenuStrip();

            _tray.MouseClick += (s, e) => {
                if (e.Button == MouseButtons.Left) SendJson("{\"type\":\"click\"}");
            };
            _tray.Visible = true;

            // If GetProcessById throws, for example because the parent is already gone,
            // _parentProc stays null and the watchdog never fires, so the IPC loop ending is the
            // only remaining exit path.
            if (_parentPid > 0) {
                try {
                    _parentProc = Process.GetProcessById(_parentPid);
                    _parentProc.EnableRaisingEvents = true;
                    _parentProc.Exited += (s, e) => SafeExit();
                } catch {}
            }

            System.Windows.Forms.Timer watchdog = new System.Windows.Forms.Timer();
            watchdog.Interval = 1500;
            // Polling every 1.5 seconds backs up the Exited event. An exception from HasExited is
            // also treated as the parent having exited.
            watchdog.Tick += (s, e) => {
                if (_parentProc != null) {
                    try { if (_parentProc.HasExited) SafeExit(); }
                    catch { SafeExit(); }
                }
            };
            watchdog.Start();

            // A background thread, so a blocked ReadLine cannot keep the process alive after the
            // message loop ends.
            new Thread(() => RunIpcLoop(port)) { IsBackground = true }.Start();
            Application.Run();
            // Application.Run has no form and returns only after ExitThread or Exit. Cleanup can
            // run here a second time because it nulls each field it releases.
            Cleanup();
        }

        private static void RunIpcLoop(int port) {
            try {
                _client = new TcpClient(); _client.NoDelay = true;
                _client.Connect("127.0.0.1", port);
                NetworkStream ns = _client.GetStream();
                // No BOM, so the peer's first received line has no prefix bytes. AutoFlush sends
                // each WriteLine immediately.
                _writer = new StreamWriter(ns, new UTF8Encoding(false)) { AutoFlush = true };
                StreamReader reader = new StreamReader(ns, Encoding.UTF8);
                JavaScriptSerializer ser = new JavaScriptSerializer(); ser.MaxJsonLength = 4 * 1024 * 1024;

                string jsonLine;
                // _exiting is only checked between lines. A blocked ReadLine ends when Cleanup
                // closes the client, and the resulting exception falls to the outer catch.
                while (!_exiting && (jsonLine = reader.ReadLine()) != null) {
                    if (string.IsNullOrWhiteSpace(jsonLine)) continue;
                    try {
                        var cmd = ser.Deserialize<Dictionary<string, object>>(jsonLine);
                        // Malformed JSON or a line without "cmd" is skipped, and the inner catch
                        // keeps one bad line from ending the loop.
                        if (cmd == null || !cmd.ContainsKey("cmd")) continue;
                        string cmdVal = Convert.ToString(cmd["cmd"]);

                        if (cmdVal == "init") {
                            string title = cmd.ContainsKey("title") ? Convert.ToString(cmd["title"]) : "OpenPublisher";
                            // NotifyIcon.Text rejects text longer than 63 characters, so an
                            // 80-character title keeps only its first 63.
                            InvokeUI(() => { if (_tray != null) { string safeTitle = string.IsNullOrEmpty(title) ? "OpenPublisher" : title; if (safeTitle.Length > 63) safeTitle = safeTitle.Substring(0, 63); _tray.Text = safeTitle; } });
                        } else if (cmdVal == "menu") {
                            object itemsObj = cmd.ContainsKey("items") ? cmd["items"] : null;
                            InvokeUI(() => RebuildMenu(itemsObj));
                        } else if (cmdVal == "notify") {
                            string title = cmd.ContainsKey("title") ? Convert.ToString(cmd["title"]) : "OpenPublisher";
                            string msg = cmd.ContainsKey("message") ? Convert.ToString(cmd["message"]) : " ";
                            InvokeUI(() => {
                                if (_tray != null) {
                                    string safeTitle = string.IsNullOrEmpty(title) ? "OpenPublisher" : title;
                                    string safeMsg = string.IsNullOrEmpty(msg) ? " " : msg;
                                    // An empty balloon text is not accepted by ShowBalloonTip,
                                    // hence the single-space substitute.
                                    _tray.ShowBalloonTip(4000, safeTitle, safeMsg, ToolTipIcon.None);
                                }
                            });
                        } else if (cmdVal == "remove") { SafeExit(); break; }
                    } catch {}
                }
            } catch {}
            // Reached after "remove", end of stream, or a connect or read failure. A repeated call
            // is harmless because SafeExit returns once _exiting is set.
            SafeExit();
        }

        private static void RebuildMenu(object itemsObj) {
            if (_tray == null) return;
            ContextMenuStrip oldCm = _tray.ContextMenuStrip;
            ContextMenuStrip newCm = new ContextMenuStrip();
            PopulateItems(newCm.Items, itemsObj as System.Collections.IEnumerable);
            // The new menu is installed before the old one is disposed, so the tray never points
            // at a disposed menu.
            _tray.ContextMenuStrip = newCm;
            if (oldCm != null) { try { oldCm.Dispose(); } catch {} }
        }

        private static void PopulateItems(ToolStripItemCollection target, System.Collections.IEnumerable items) {
            if (items == null) return;
            foreach (var obj in items) {
                var itemDict = obj as IDictionary<string, object>;
                if (itemDict == null) continue;
                string type = itemDict.ContainsKey("type") ? Convert.ToString(itemDict["type"]) : "normal";
                if (type == "separator") { target.Add(new ToolStripSeparator()); continue; }
                string label = itemDict.ContainsKey("label") ? Convert.ToString(itemDict["label"]) : "";
                // Missing keys default to enabled, unchecked and id 0. An id of 0 or less gets no
                // click handler, so such items never report clicks.
                bool enabled = !itemDict.ContainsKey("enabled") || Convert.ToBoolean(itemDict["enabled"]);
                bool isChecked = itemDict.ContainsKey("checked") && Convert.ToBoolean(itemDict["checked"]);
                int itemId = itemDict.ContainsKey("id") ? Convert.ToInt32(itemDict["id"]) : 0;
                ToolStripMenuItem mi = new ToolStripMenuItem(label); mi.Enabled = enabled; mi.Checked = isChecked;
                // Items with a submenu are filled recursively and get no click handler even with a
                // positive id. A leaf with id 7 sends {"type":"menu_click","id":7}.
                if (itemDict.ContainsKey("submenu") && itemDict["submenu"] is System.Collections.IEnumerable) PopulateItems(mi.DropDownItems, (System.Collections.IEnumerable)itemDict["submenu"]);
                else if (itemId > 0) mi.Click += (s, e) => SendJson("{\"type\":\"menu_click\",\"id\":" + itemId + "}");
                target.Add(mi);
            }
        }

        private static void SendJson(string jsonLine) {
            try {
                // Called from the UI thread. Messages are dropped before the connection exists or
                // once exiting has begun.
                lock (_writeLock) { if (_writer != null && !_exiting) _writer.WriteLine(jsonLine); }
            } catch {}
        }

        private static void InvokeUI(Action act) {
            // UI work is queued, not waited on, and anything arriving after exit starts is
            // discarded.
            if (_exiting || _uiInvoker == null) return;
            try {
                if (_uiInvoker.IsHandleCreated && !_uiInvoker.IsDisposed)
                    _uiInvoker.BeginInvoke(act);
            } catch {}
        }

        private static void SafeExit() {
            // Later callers return at once, so Cleanup and ExitThread are queued only for the
            // first.
            if (_exiting) return;
            _exiting = true;
            try {
                if (_uiInvoker != null && _uiInvoker.IsHandleCreated && !_uiInvoker.IsDisposed)
                    _uiInvoker.BeginInvoke((Action)delegate { Cleanup(); Application.ExitThread(); });
                else Application.Exit();
            } catch {}
        }

        private static void Cleanup() {
            // Hiding first removes the icon from the notification area before the NotifyIcon is
            // disposed.
            if (_tray != null) { try { _tray.Visible = false; } catch {} try { _tray.Dispose(); } catch {} _tray = null; }
            if (_uiInvoker != null) { try { _uiInvoker.Dispose(); } catch {} _uiInvoker = null; }
            if (_client != null) { try { _client.Close(); } catch {} _client = null; }
        }
    }
}
