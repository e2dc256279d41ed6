/*
 * Runs a hidden Windows Forms window that hosts Internet Explorer WebBrowser controls and is
 * driven over standard input and output, one JSON object per line. A background thread reads
 * command lines, parses them with the small Json reader and marshals each onto the UI thread,
 * where handlers create, navigate, resize, activate, script, feed input to or destroy views keyed
 * by viewId. A 50 ms timer copies the active view into a tightly packed top-down BGRA buffer,
 * skips it when its sampled hash matches the previous frame, and emits the rest as base64 "frame"
 * messages. Replies and events all leave through Emit, which writes one JSON line under a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Nova.TridentHost
{
    internal static class Program
    {
        /// <summary>
        /// WebBrowser is an ActiveX control, so the UI thread has to be a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // UTF-8 without a byte order mark keeps the first stdout line parseable as plain JSON.
            Console.OutputEncoding = new UTF8Encoding(false);

            // —— 写入 FEATURE_BROWSER_EMULATION
            // 必须放在 new WebBrowser() 之前
            // 11001 = Edge 引擎（IE11 标准模式）
            BrowserEmulation.SetEmulation(11001);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Construction only sets up the window and timer; nothing is shown or read until Run.
            var host = new TridentHost();
            host.Run();
        }
    }

    /// <summary>
    /// Registers per-executable feature-control values under the current user's hive, so no
    /// administrator rights are needed.
    /// </summary>
    internal static class BrowserEmulation
    {
        private const string FEATURE_KEY =
            @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";

        private const string LOCKDOWN_KEY =
            @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_LOCALMACHINE_LOCKDOWN";

        /// <summary>
        /// The value is stored as a DWORD named after this executable's file name, which is how the
        /// feature-control keys match a process.
        /// </summary>
        public static void SetEmulation(int value)
        {
            try
            {
                // CreateSubKey opens the key when it exists and creates the whole path when it
                // doesn't.
                using (var k = Registry.CurrentUser.CreateSubKey(FEATURE_KEY))
                {
                    if (k != null)
                        k.SetValue(AppExeName(), value, RegistryValueKind.DWord);
                }
                // 关闭锁定（防止 IE 在某些 OS 策略下降级）
                using (var k = Registry.CurrentUser.CreateSubKey(LOCKDOWN_KEY))
                {
                    if (k != null)
                        k.SetValue(AppExeName(), 0, RegistryValueKind.DWord);
                }
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the host keeps starting and the browser runs with
                // whatever emulation mode is already in effect.
                Console.Error.WriteLine("[trident-host] 注册表写入失败：" + ex.Message);
            }
        }

        private static string AppExeName()
        {
            return Path.GetFileName(Application.ExecutablePath);
        }
    }

    /// <summary>
    /// One borderless form holds every view's WebBrowser as a child control; only the active one is
    /// visible and sized, and its pixels are what the frame timer sends.
    /// </summary>
    internal sealed class TridentHost : Form
    {
        /// <summary>
        /// A Forms timer, so its Tick runs on the UI thread alongside the command handlers and
        /// never touches a view at the same time as they do.
        /// </summary>
        private readonly System.Windows.Forms.Timer _frameTimer;
        private readonly Thread _stdinThread;

        // 按 viewId 索引
        private readonly Dictionary<int, View> _views = new Dictionary<int, View>();
        /// <summary>
        /// -1 means no view is active; CaptureActiveView, HandleDestroy and ActivateView all test
        /// for it.
        /// </summary>
        private int _activeViewId = -1;
        /// <summary>
        /// Frame sequence number; it rises only when a frame is actually emitted, so skipped
        /// duplicate frames leave no gaps.
        /// </summary>
        private int _seq = 0;
        /// <summary>
        /// Next id handed out when a create command carries no viewId.
        /// </summary>
        private int _autoViewId = 1;

        // stdio 写互斥 — 防止主线程 emit 与其它线程交错输出。
        private readonly object _outLock = new();

        // 退出标志
        private volatile bool _running = true;

        public TridentHost()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            Location = new Point(0, 0);
            // 1024 by 768 matches the defaults used by create and resize when w or h is missing.
            Size = new Size(1024, 768);
            // Opacity > 0.0 绝对不能设 0.0：
            // 0.0 会让 .NET 最终调用 ShowWindow(SW_HIDE)，
            // 导致 WebBrowser COM 宿主同步收到 HWND_HIDDEN，
            // 后续导航全部被取消（业内已知的最大坑）。
            // 0.01 = 几乎完全不可见，但 IE 仍认为窗口可见。
            Opacity = 0.01;
            Visible = false;

            _frameTimer = new System.Windows.Forms.Timer();
            // 50 ms gives about 20 capture attempts per second.
            _frameTimer.Interval = 50; // ~20fps
            _frameTimer.Tick += OnFrameTick;
            _frameTimer.Start();

            // The stdin thread is built here but only started in Run; as a background thread it
            // won't keep the process alive once the message loop ends.
            _stdinThread = new Thread(StdinLoop);
            _stdinThread.IsBackground = true;
            _stdinThread.Name = "stdin";
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                // Extended styles are OR-ed onto the ones WinForms already chose, so the window
                // ignores the mouse, can be layered with partial opacity, and never takes focus.
                p.ExStyle |= 0x00000020; // WS_EX_TRANSPARENT（鼠标穿透）
                p.ExStyle |= 0x00080000; // WS_EX_LAYERED
                p.ExStyle |= 0x08000000; // WS_EX_NOACTIVATE
                return p;
            }
        }

        /// <summary>
        /// Pairs with WS_EX_NOACTIVATE so that showing the form doesn't steal focus from whatever
        /// window the user is in.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        // 强制 Z 序到最底层
        private static readonly IntPtr HWND_BOTTOM = new IntPtr(1);
        
        /// <summary>
        /// Sends the host window under all other windows so the nearly invisible form never covers
        /// anything; called each time a view becomes active.
        /// </summary>
        private void KeepAtBottom()
        {
            try
            {
                // Zero position and size are ignored because of SWP_NOSIZE and SWP_NOMOVE; only
                // the Z order changes.
                SetWindowPos(Handle, HWND_BOTTOM, 0, 0, 0, 0, SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
            }
            catch
            {
                // 忽略：window 还没创建或已销毁
            }
        }
        
        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(
            IntPtr hWnd, IntPtr hWndInsertAfter,
            int X, int Y, int cx, int cy, uint uFlags);
        
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOACTIVATE = 0x0010;

        private void OnFrameTick(object sender, EventArgs e)
        {
            CaptureActiveView();
        }

        public void Run()
        {
            // The reader thread starts before the window handle exists, so commands that arrive
            // very early meet a form whose message loop is not yet running.
            _stdinThread.Start();
            // Subscribing before CreateControl ensures the "ready" event fires for the handle
            // created just below.
            HandleCreated += OnHandleCreated;
            CreateControl();
            Application.Run(this);
        }

        /// <summary>
        /// Announces the kernel name and version once the window handle exists.
        /// </summary>
        private void OnHandleCreated(object sender, EventArgs e)
        {
            var ready = new Dictionary<string, object>();
            ready["kernel"] = "trident";
            ready["version"] = "11.0";
            Emit("ready", ready);
        }

        // =======================================================================
        // stdin 阻塞读取 + 分发
        // =======================================================================

        private void StdinLoop()
        {
            // Blocking read loop: one JSON command per line until stdin closes or a stop command
            // clears _running; any exception ends the loop and is logged.
            try
            {
                using (var reader = new StreamReader(
                    Console.OpenStandardInput(), new UTF8Encoding(false)))
                {
                    string? line;
                    while (_running && (line = reader.ReadLine()) != null)
                    {
                        // Blank lines are ignored rather than answered with an error.
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        Dispatch(line);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[trident-host] stdin 读取结束：" + ex.Message);
            }
        }

        /// <summary>
        /// Parses one command line on the stdin thread and runs it on the UI thread; lines that
        /// fail to parse or lack "t" are dropped without a reply, because there is no id to answer
        /// to.
        /// </summary>
        private void Dispatch(string line)
        {
            Dictionary<string, object>? msg;
            try { msg = Json.Parse(line); } catch { return; }
            if (msg == null || !msg.ContainsKey("t")) return;

            var t  = msg["t"] as string;
            // The id is kept as whatever JSON value arrived (number or string) and echoed back
            // unchanged in the reply.
            var id = msg.ContainsKey("id") ? msg["id"] : null;

            // Invoke blocks the reader thread until the handler finishes, so commands run strictly
            // in the order they were read.
            Invoke(new Action(() =>
            {
                // Any exception from a handler becomes an error reply carrying the same id.
                try { HandleCommand(t!, id, msg); }
                catch (Exception ex) { ReplyError(id, ex.Message); }
            }));
        }

        /// <summary>
        /// Routes by the "t" field; every branch sends exactly one reply, including unknown
        /// commands.
        /// </summary>
        private void HandleCommand(string t, object? id, Dictionary<string, object> msg)
        {
            switch (t)
            {
                case "create":     HandleCreate(id, msg); break;
                case "navigate":   HandleNavigate(id, msg); break;
                case "resize":     HandleResize(id, msg); break;
                case "input":      HandleInput(id, msg); break;
                case "eval":       HandleEval(id, msg); break;
                case "destroy":    HandleDestroy(id, msg); break;
                case "activate":   HandleActivate(id, msg); break;
                case "stop":
                    // Clearing _running stops the stdin loop after this line; the Invoke runs
                    // inline because this code is already on the UI thread, and the reply is still
                    // written before the message loop ends.
                    _running = false;
                    try { Invoke(new Action(Application.Exit)); } catch { }
                    ReplyOk(id);
                    break;
                default:           ReplyError(id, "未知指令：" + t); break;
            }
        }

        // =======================================================================
        // 视图 / 导航
        // =======================================================================

        private void HandleCreate(object? id, Dictionary<string, object> msg)
        {
            // NextViewId runs as the default argument before the lookup, so the auto counter
            // advances on every create, even when the caller supplies a viewId.
            int viewId = ToInt(msg.GetValueOrDefault("viewId", NextViewId()));
            int w = ToInt(msg.GetValueOrDefault("w", 1024));
            int h = ToInt(msg.GetValueOrDefault("h", 768));

            // Creating an id that already exists succeeds and returns the same viewId without
            // touching that view's size.
            if (_views.ContainsKey(viewId))
            {
                var existing = new Dictionary<string, object>();
                existing["viewId"] = viewId;
                ReplyOk(id, existing);
                return;
            }

            // A new browser is filled into the form but not made visible or active here; that
            // happens on its first navigate or activate.
            var wb = new WebBrowser();
            wb.Dock = DockStyle.Fill;
            // Suppressing script errors stops IE from popping modal dialogs on a window nobody can
            // see.
            wb.ScriptErrorsSuppressed = true;
            wb.IsWebBrowserContextMenuEnabled = false;
            wb.AllowWebBrowserDrop = false;

            var view = new View();
            view.Id        = viewId;
            view.Browser   = wb;
            view.W         = w;
            view.H         = h;

            // Each completed document, frames included, reports the current top-level URL and
            // title, each as its own event tagged with this view's id.
            wb.DocumentCompleted += (s, e2) =>
            {
                view.Navigating = false;
                var urlP = new Dictionary<string, object>();
                urlP["url"] = SafeUrl(wb);
                EmitFor(view, "url", urlP);
                var titleP = new Dictionary<string, object>();
                titleP["title"] = wb.DocumentTitle ?? "";
                EmitFor(view, "title", titleP);
            };
            // Navigated reports the URL earlier than DocumentCompleted so the client sees
            // redirects as they land.
            wb.Navigated += (s, e2) =>
            {
                var urlP = new Dictionary<string, object>();
                urlP["url"] = SafeUrl(wb);
                EmitFor(view, "url", urlP);
            };

            Controls.Add(wb);
            // Registered only after the control is added, so GetView never returns a view whose
            // browser has no parent.
            _views[viewId] = view;

            var rep = new Dictionary<string, object>();
            rep["viewId"] = viewId;
            ReplyOk(id, rep);
        }

        private void HandleNavigate(object? id, Dictionary<string, object> msg)
        {
            // A missing viewId falls back to the active view; with none active that is -1, which
            // fails the lookup.
            int viewId = ToInt(msg.GetValueOrDefault("viewId", _activeViewId));
            // A missing or non-string url navigates to a blank page.
            string url = msg.GetValueOrDefault("url") as string ?? "about:blank";

            var view = GetView(viewId);
            if (view == null) { ReplyError(id, "viewId 不存在：" + viewId); return; }

            view.Navigating = true;
            // Navigating always makes the target view the active, visible one first.
            ActivateView(viewId);
            try { view.Browser.Navigate(url); }
            catch (Exception ex) { ReplyError(id, ex.Message); return; }
            // The reply only confirms that navigation started; load completion arrives later as
            // url and title events.
            var rep = new Dictionary<string, object>();
            rep["viewId"] = viewId;
            ReplyOk(id, rep);
        }

        /// <summary>
        /// Stores the new size on the view and resizes the whole form; the browser control itself
        /// is resized at once only when it is the active view, and otherwise gets its stored size
        /// on its next activation.
        /// </summary>
        private void HandleResize(object? id, Dictionary<string, object> msg)
        {
            int viewId = ToInt(msg.GetValueOrDefault("viewId", _activeViewId));
            int w = ToInt(msg.GetValueOrDefault("w", 1024));
            int h = ToInt(msg.GetValueOrDefault("h", 768));

            var view = GetView(viewId);
            if (view == null) { ReplyError(id, "viewId 不存在：" + viewId); return; }

            view.W = w; view.H = h;
            Size = new Size(w, h);
            if (viewId == _activeViewId) view.Browser.Size = new Size(w, h);
            ReplyOk(id);
        }

        private void HandleDestroy(object? id, Dictionary<string, object> msg)
        {
            // Destroying an unknown id, or one given without viewId, still replies ok, so destroy
            // can be repeated safely.
            int viewId = ToInt(msg.GetValueOrDefault("viewId", -1));
            if (_views.TryGetValue(viewId, out var v))
            {
                Controls.Remove(v.Browser);
                v.Browser.Dispose();
                _views.Remove(viewId);
                // With the active view gone no view is active, and the frame timer stops sending
                // frames until another is activated.
                if (_activeViewId == viewId) _activeViewId = -1;
            }
            ReplyOk(id);
        }

        private void HandleActivate(object? id, Dictionary<string, object> msg)
        {
            int viewId = ToInt(msg.GetValueOrDefault("viewId", _activeViewId));
            // Unlike navigate, activate checks only that the id exists and makes no other changes
            // to the view.
            if (!_views.ContainsKey(viewId))
            {
                ReplyError(id, "viewId 不存在：" + viewId);
                return;
            }
            ActivateView(viewId);
            var rep = new Dictionary<string, object>();
            rep["viewId"] = viewId;
            ReplyOk(id, rep);
        }

        /// <summary>
        /// Runs JavaScript in the view's document through the page's own eval and returns the
        /// result as a string.
        /// </summary>
        private void HandleEval(object? id, Dictionary<string, object> msg)
        {
            int viewId = ToInt(msg.GetValueOrDefault("viewId", _activeViewId));
            string code = msg.GetValueOrDefault("code") as string ?? "";

            var view = GetView(viewId);
            // Fails when the view has not loaded any document yet.
            if (view == null || view.Browser.Document == null) { ReplyError(id, "视图未就绪"); return; }

            try
            {
                var o = view.Browser.Document.InvokeScript("eval", new object[] { code });
                var rep = new Dictionary<string, object>();
                // The script result is turned into text with ToString; undefined or null comes
                // back as a JSON null.
                rep["result"] = o == null ? null : o.ToString();
                ReplyOk(id, rep);
            }
            catch (Exception ex) { ReplyError(id, ex.Message); }
        }

        // =======================================================================
        // 输入注入
        // =======================================================================

        private void HandleInput(object? id, Dictionary<string, object> msg)
        {
            // Input goes only to the active view, because only that one is visible and laid out at
            // its real size.
            int viewId = ToInt(msg.GetValueOrDefault("viewId", _activeViewId));
            var view = GetView(viewId);
            if (view == null || viewId != _activeViewId || view.Browser.Handle == IntPtr.Zero)
            {
                ReplyError(id, "目标视图不可接收输入");
                return;
            }

            // Messages are posted straight to the browser control's window handle, so they reach
            // it without the form having focus.
            Input.Dispatch(view.Browser.Handle, msg);
            ReplyOk(id);
        }

        /// <summary>
        /// Hides the current view, then sizes and shows the requested one; asking for an unknown id
        /// still hides the current one but leaves _activeViewId unchanged.
        /// </summary>
        private void ActivateView(int viewId)
        {
            if (_activeViewId == viewId) return;

            if (_activeViewId != -1 && _views.TryGetValue(_activeViewId, out var active))
            {
                active.Browser.Visible = false;
                active.Browser.SendToBack();
            }

            if (_views.TryGetValue(viewId, out var next))
            {
                // The stored W and H are applied here, which is how resizes made while a view was
                // inactive take effect.
                next.Browser.Size = new Size(next.W, next.H);
                next.Browser.Visible = true;
                next.Browser.BringToFront();
                _activeViewId = viewId;

                // The form stays invisible until the first activation, then is kept at the bottom
                // of the Z order.
                Visible = true;
                KeepAtBottom();
            }
        }

        // =======================================================================
        // 帧
        // =======================================================================

        private void CaptureActiveView()
        {
            // Runs on every timer tick; each guard simply skips the frame, so no view, an unknown
            // id, a missing handle or a hidden browser produce nothing.
            if (_activeViewId == -1) return;
            if (!_views.TryGetValue(_activeViewId, out var view)) return;
            if (view.Browser.Handle == IntPtr.Zero || !view.Browser.Visible) return;
            try
            {
                // 用 WebBrowser.DrawToBitmap 抓帧
                var w = view.W;
                var h = view.H;
                // Zero or negative sizes from a resize command would make Bitmap throw, so they
                // are skipped.
                if (w <= 0 || h <= 0) return;

                using (var bmp = new Bitmap(w, h))
                {
                    // DrawToBitmap renders the control into the bitmap at its stored size,
                    // starting at the top-left.
                    view.Browser.DrawToBitmap(bmp, new Rectangle(0, 0, w, h));
                    byte[]? bgra = BgraUtil.ExtractBgraTopDown(bmp, out int outW, out int outH);
                    if (bgra == null) return;
                    // The 4-byte hash is compared with the view's previous one; an equal hash
                    // means the frame is not sent, so an idle page costs one capture and hash per
                    // tick.
                    var hash = Fnv1a.Hash(bgra);
                    if (view.LastHash != null && BgraUtil.EqualHash(view.LastHash, hash)) return;
                    // LastHash is kept per view, so switching views always sends at least one
                    // frame from the newly active view.
                    view.LastHash = hash;

                    // Raw pixels are base64-encoded into the JSON line: a 1024 by 768 frame is
                    // 3,145,728 bytes, about 4.2 MB of text.
                    var b64 = Convert.ToBase64String(bgra);
                    var frameFields = new Dictionary<string, object>();
                    frameFields["viewId"] = view.Id;
                    frameFields["seq"]    = ++_seq;
                    frameFields["w"]      = outW;
                    frameFields["h"]      = outH;
                    frameFields["format"] = "bgra";
                    frameFields["data"]   = b64;
                    Emit("frame", frameFields);
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[trident-host] 抓帧失败：" + ex.Message);
            }
        }

        // =======================================================================
        // stdout 协议
        // =======================================================================

        private void Emit(string t, Dictionary<string, object>? fields)
        {
            // Builds the outgoing object with "t" first, then copies the caller's fields, which
            // can overwrite any key but "t" only by also being named "t".
            var obj = new Dictionary<string, object>();
            obj["t"] = t;
            if (fields != null)
            {
                foreach (var kv in fields) obj[kv.Key] = kv.Value;
            }
            var line = Json.Stringify(obj);
            // The lock keeps each JSON text, its newline and the flush together, so concurrent
            // writers can't interleave within a line.
            lock (_outLock)
            {
                Console.Out.Write(line);
                Console.Out.Write('\n');
                Console.Out.Flush();
            }
        }

        /// <summary>
        /// Adds the view's id to the fields, creating the dictionary when null, then emits; the
        /// caller's dictionary is modified in place.
        /// </summary>
        private void EmitFor(View view, string t, Dictionary<string, object>? fields)
        {
            fields ??= new Dictionary<string, object>();
            fields["viewId"] = view.Id;
            Emit(t, fields);
        }

        /// <summary>
        /// Every success reply is a "reply" message with ok true, any extra fields, and the request
        /// id when one was given.
        /// </summary>
        private void ReplyOk(object? id, Dictionary<string, object>? extra = null)
        {
            var r = new Dictionary<string, object>();
            r["ok"] = true;
            if (extra != null) foreach (var kv in extra) r[kv.Key] = kv.Value;
            // The id is set after the extras, so an extra field named "id" can't replace the
            // request id.
            if (id != null) r["id"] = id;
            Emit("reply", r);
        }

        /// <summary>
        /// Error replies carry ok false and a human-readable message; no error codes are used.
        /// </summary>
        private void ReplyError(object? id, string message)
        {
            var r = new Dictionary<string, object>();
            r["ok"] = false;
            r["message"] = message;
            if (id != null) r["id"] = id;
            Emit("reply", r);
        }

        // =======================================================================
        // 横切
        // =======================================================================

        private sealed class View
        {
            /// <summary>
            /// Per-view state: the browser control, its requested size (applied only while active),
            /// the last frame hash, and a flag that navigate sets and DocumentCompleted clears.
            /// </summary>
            public int Id;
            public WebBrowser Browser = default!;
            public int W, H;
            public byte[]? LastHash;
            public bool Navigating;
            public string? LastUrl;
        }

        private View? GetView(int viewId) =>
            _views.TryGetValue(viewId, out var v) ? v : null;

        /// <summary>
        /// Returns the current counter then advances it, so auto ids run 1, 2, 3 and so on.
        /// </summary>
        private int NextViewId() => _autoViewId++;

        private static string SafeUrl(WebBrowser wb)
        {
            // Reading Url can throw while the control is being torn down, so any failure reads as
            // an empty string.
            try { return wb.Url != null ? wb.Url.ToString() : ""; }
            catch { return ""; }
        }

        /// <summary>
        /// Accepts JSON numbers in either parsed form and numeric strings; doubles are truncated
        /// toward zero, so 3.9 becomes 3 and -2.5 becomes -2, and anything unparseable gives def.
        /// </summary>
        private static int ToInt(object? o, int def)
        {
            if (o == null) return def;
            if (o is int i) return i;
            if (o is long l) return (int)l;
            if (o is double d) return (int)d;
            if (o is float f) return (int)f;
            if (int.TryParse(o.ToString(), out var p)) return p;
            return def;
        }

        private static int ToInt(object? o) => ToInt(o, 0);
    }

    // =======================================================================
    // 输入
    // =======================================================================

    internal static class Input
    {
        /// <summary>
        /// Named keys map to Windows virtual-key codes; single characters are handled in VkOf
        /// instead.
        /// </summary>
        private static readonly Dictionary<string, int> VkMap = MakeVkMap();

        private static Dictionary<string, int> MakeVkMap()
        {
            var d = new Dictionary<string, int>();
            d["Enter"] = 0x0D;
            d["Return"] = 0x0D;
            d["Tab"] = 0x09;
            d["Backspace"] = 0x08;
            d["Delete"] = 0x2E;
            d["Escape"] = 0x1B;
            d["Esc"] = 0x1B;
            d["Space"] = 0x20;
            d["Home"] = 0x24;
            d["End"] = 0x23;
            d["PageUp"] = 0x21;
            d["PageDown"] = 0x22;
            d["Left"] = 0x25;
            d["Up"] = 0x26;
            d["Right"] = 0x27;
            d["Down"] = 0x28;
            d["F1"] = 0x70; d["F2"] = 0x71; d["F3"] = 0x72; d["F4"] = 0x73;
            d["F5"] = 0x74; d["F6"] = 0x75; d["F7"] = 0x76; d["F8"] = 0x77;
            d["F9"] = 0x78; d["F10"] = 0x79; d["F11"] = 0x7A; d["F12"] = 0x7B;
            return d;
        }

        /// <summary>
        /// Turns one input command into posted window messages; kind defaults to mouse, and an
        /// unknown kind posts nothing though the caller still replies ok.
        /// </summary>
        public static void Dispatch(IntPtr hwnd, Dictionary<string, object> msg)
        {
            var kind = msg.GetValueOrDefault("kind") as string ?? "mouse";
            switch (kind)
            {
                case "mouse":
                {
                    var x = ToInt(msg.GetValueOrDefault("x"));
                    var y = ToInt(msg.GetValueOrDefault("y"));
                    var type = msg.GetValueOrDefault("type") as string ?? "move";
                    var button = msg.GetValueOrDefault("button") as string ?? "left";
                    const int WM_MOUSEMOVE = 0x0200, WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;
                    const int WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205;
                    // Client coordinates are packed with x in the low 16 bits and y in the high
                    // 16: x 100 and y 50 give 0x00320064.
                    var lp = (IntPtr)((y << 16) | (x & 0xFFFF));
                    // A mouse type other than move, down or up is ignored; any button name other
                    // than "right" means the left button.
                    if (type == "move")  Post(hwnd, WM_MOUSEMOVE,  IntPtr.Zero, lp);
                    else if (type == "down") Post(hwnd, button == "right" ? WM_RBUTTONDOWN : WM_LBUTTONDOWN, IntPtr.Zero, lp);
                    else if (type == "up")   Post(hwnd, button == "right" ? WM_RBUTTONUP : WM_LBUTTONUP, IntPtr.Zero, lp);
                    break;
                }

                case "wheel":
                {
                    var dx = ToInt(msg.GetValueOrDefault("deltaX"));
                    var dy = ToInt(msg.GetValueOrDefault("deltaY"));
                    const int WM_MOUSEWHEEL = 0x020A, WM_MOUSEHWHEEL = 0x020E;
                    // deltaY goes in the high word of WM_MOUSEWHEEL and a nonzero deltaX in that of
                    // WM_MOUSEHWHEEL; the low word (key state) and lParam stay zero. One notch down
                    // is usually -120.
                    Post(hwnd, WM_MOUSEWHEEL, (IntPtr)(dy << 16), IntPtr.Zero);
                    // The vertical message is always posted, even with deltaY 0, while the
                    // horizontal one is posted only for a nonzero deltaX.
                    if (dx != 0) Post(hwnd, WM_MOUSEHWHEEL, (IntPtr)(dx << 16), IntPtr.Zero);
                    break;
                }

                case "key":
                {
                    var key = msg.GetValueOrDefault("key") as string ?? "";
                    var type = msg.GetValueOrDefault("type") as string ?? "down";
                    const int WM_KEYDOWN = 0x0100, WM_KEYUP = 0x0101, WM_CHAR = 0x0102;
                    // Unknown multi-character names map to virtual key 0.
                    var vk = VkOf(key);
                    if (type == "down") Post(hwnd, WM_KEYDOWN, (IntPtr)vk, IntPtr.Zero);
                    else if (type == "up")  Post(hwnd, WM_KEYUP, (IntPtr)vk, IntPtr.Zero);
                    // A single printable character on key down also gets a WM_CHAR with its own
                    // case, so typing "a" posts key-down 0x41 and then char 0x61; named keys such
                    // as Enter get no WM_CHAR here.
                    if (type == "down" && key.Length == 1) Post(hwnd, WM_CHAR, (IntPtr)(int)key[0], IntPtr.Zero);
                    break;
                }

                case "text":
                {
                    var text = msg.GetValueOrDefault("text") as string ?? "";
                    const int WM_CHAR = 0x0102;
                    // Text is sent one UTF-16 code unit at a time as WM_CHAR, with no key-down or
                    // key-up, so characters outside the basic plane arrive as two surrogate
                    // messages.
                    foreach (var c in text) Post(hwnd, WM_CHAR, (IntPtr)(int)c, IntPtr.Zero);
                    break;
                }
            }
        }

        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        /// <summary>
        /// PostMessage queues the message and returns at once, so input is handled by the browser
        /// after the reply has already gone out.
        /// </summary>
        private static void Post(IntPtr hwnd, int msg, IntPtr w, IntPtr l) => PostMessage(hwnd, msg, w, l);

        private static int VkOf(string key)
        {
            if (VkMap.TryGetValue(key, out var vk)) return vk;
            // Single characters use their upper-case code, matching how virtual-key codes name
            // letter keys: "q" gives 0x51.
            if (key.Length == 1) return char.ToUpperInvariant(key[0]);
            return 0;
        }

        /// <summary>
        /// Same conversion as the host's ToInt without the float case, defaulting to 0.
        /// </summary>
        private static int ToInt(object? o)
        {
            if (o == null) return 0;
            if (o is int i) return i;
            if (o is long l) return (int)l;
            if (o is double d) return (int)d;
            if (int.TryParse(o.ToString(), out var p)) return p;
            return 0;
        }
    }

    // =======================================================================
    // 字典扩展
    // =======================================================================

    internal static class DictUtil
    {
        /// <summary>
        /// Returns def when the key is absent; a key present with a null value returns null, not
        /// def.
        /// </summary>
        public static object? GetValueOrDefault(this Dictionary<string, object> m, string key, object? def)
        {
            if (m == null) return def;
            if (m.TryGetValue(key, out var v)) return v;
            return def;
        }

        /// <summary>
        /// Returns null both for a missing key and for a key whose value is null.
        /// </summary>
        public static object? GetValueOrDefault(this Dictionary<string, object> m, string key)
        {
            if (m == null) return null;
            m.TryGetValue(key, out var v);
            return v;
        }
    }

    internal static class BgraUtil
    {
        /// <summary>
        /// Returns the bitmap's pixels as rows of exactly w*4 bytes in B, G, R, A order, top row
        /// first, or null with both sizes set to 0 for an empty bitmap.
        /// </summary>
        public static byte[]? ExtractBgraTopDown(Bitmap bmp, out int w, out int h)
        {
            // DrawToBitmap 之后, bitmap 已经是正立的, 顶行 = y 0
            h = bmp.Height;
            w = bmp.Width;
            if (w <= 0 || h <= 0) { w = 0; h = 0; return null; }

            // 新建一个纯 Format32bppArgb 的 bitmap(顶行=y0),
            // 用 Graphics.DrawImage 把源图转成标准 32bpp BGRA
            using (var norm = new Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(norm))
                {
                    // SourceCopy writes source pixels as they are instead of blending them over
                    // the blank target, so alpha is kept exactly.
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImage(bmp, 0, 0, w, h);
                }

                // With Format32bppArgb, each pixel's bytes in memory are blue, green, red, alpha
                // on little-endian Windows, which is the "bgra" named in frame messages.
                var data = norm.LockBits(new Rectangle(0, 0, w, h),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    // Stride can be wider than w*4 because of row padding, so rows are copied one
                    // by one into a packed buffer: w 1024 gives rowBytes 4096.
                    int stride = Math.Abs(data.Stride);
                    int rowBytes = w * 4;
                    var buf = new byte[rowBytes * h];
                    IntPtr sp = data.Scan0;
                    for (int y = 0; y < h; y++)
                    {
                        Marshal.Copy(IntPtr.Add(sp, y * stride), buf, y * rowBytes, rowBytes);
                    }
                    return buf;
                }
                finally { norm.UnlockBits(data); }
            }
        }

        /// <summary>
        /// Byte-by-byte comparison; null arrays or differing lengths never count as equal.
        /// </summary>
        public static bool EqualHash(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }

    /// <summary>
    /// FNV-1a over a sample of the input rather than every byte, to keep per-frame cost bounded.
    /// </summary>
    internal static class Fnv1a
    {
        public static byte[] Hash(byte[] data)
        {
            unchecked
            {
                uint h = 2166136261;
                // The step spreads about 4096 samples across the buffer: 3,145,728 bytes gives
                // step 768; buffers under 8192 bytes are hashed in full, and bytes between samples
                // don't affect the result.
                int step = Math.Max(1, data.Length / 4096);
                for (int i = 0; i < data.Length; i += step)
                {
                    h ^= data[i];
                    h *= 16777619;
                }
                // The 32-bit hash comes back as 4 bytes in machine byte order, compared only with
                // other results of this method.
                return BitConverter.GetBytes(h);
            }
        }
    }

    // =======================================================================
    // JSON
    // =======================================================================

    internal static class Json
    {
        /// <summary>
        /// Reads one JSON value from the line and returns it only when it is an object; any other
        /// top-level value gives null.
        /// </summary>
        public static Dictionary<string, object?>? Parse(string s)
        {
            int i = 0;
            return ParseValue(s, ref i) as Dictionary<string, object?>;
        }

        /// <summary>
        /// Writes a flat object: keys and strings are escaped, numbers use invariant culture, and
        /// nested dictionaries or other types go through ToString as strings.
        /// </summary>
        public static string Stringify(Dictionary<string, object?> obj)
        {
            var sb = new StringBuilder();
            sb.Append('{');
            bool first = true;
            foreach (var kv in obj)
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append('"').Append(Escape(kv.Key)).Append("\":");
                WriteValue(sb, kv.Value);
            }
            sb.Append('}');
            return sb.ToString();
        }

        private static void WriteValue(StringBuilder sb, object? v)
        {
            if (v == null) { sb.Append("null"); return; }
            if (v is string sv) { sb.Append('"').Append(Escape(sv)).Append('"'); return; }
            if (v is bool bv) { sb.Append(bv ? "true" : "false"); return; }
            // Invariant culture keeps the decimal point a dot whatever the system locale is.
            if (v is int || v is long || v is double || v is float)
                { sb.Append(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)); return; }
            sb.Append('"').Append(Escape(v.ToString()!)).Append('"');
        }

        /// <summary>
        /// Escapes quotes, backslashes and control characters; other characters, including
        /// non-ASCII, are written as they are, relying on the UTF-8 output encoding.
        /// </summary>
        private static string Escape(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Objects, strings, booleans and numbers are recognised; null and arrays are read past and
        /// read as null, as does any other value.
        /// </summary>
        private static object? ParseValue(string s, ref int i)
        {
            // The first character decides the kind of value; anything unrecognised returns null
            // without moving the index.
            SkipSpace(s, ref i);
            if (i >= s.Length) return null;
            char c = s[i];

            if (c == '{') return ParseObject(s, ref i);
            if (c == '"') return ParseString(s, ref i);
            if (c == 't' || c == 'f') return ParseBool(s, ref i);
            if (c == '-' || (c >= '0' && c <= '9')) return ParseNumber(s, ref i);
            // The literal null is stepped over by its four letters without checking them.
            if (c == 'n') { i += 4; return null; }
            // Arrays are skipped element by element so the enclosing object can keep parsing;
            // their contents are dropped.
            if (c == '[')
            {
                i++;
                while (i < s.Length && s[i] != ']')
                {
                    // When an element neither moved the index nor ended at a comma, the loop stops
                    // instead of spinning on a character it can't parse.
                    var at = i;
                    ParseValue(s, ref i);
                    SkipSpace(s, ref i);
                    if (i < s.Length && s[i] == ',') i++;
                    else if (i == at) break;
                }
                // Steps past the closing bracket.
                i++;
            }
            return null;
        }

        /// <summary>
        /// Reads key-value pairs until the closing brace; duplicate keys keep the last value.
        /// </summary>
        private static Dictionary<string, object?> ParseObject(string s, ref int i)
        {
            var d = new Dictionary<string, object?>();
            i++; // {
            SkipSpace(s, ref i);
            if (i < s.Length && s[i] == '}') { i++; return d; }
            while (i < s.Length)
            {
                SkipSpace(s, ref i);
                // A key that is not a quoted string ends the object early, keeping the pairs read
                // so far.
                if (s[i] != '"') break;
                var key = ParseString(s, ref i);
                SkipSpace(s, ref i);
                // A missing colon is tolerated and the value is read from the current position.
                if (i < s.Length && s[i] == ':') i++;
                d[key] = ParseValue(s, ref i);
                SkipSpace(s, ref i);
                if (i < s.Length && s[i] == ',') { i++; continue; }
                if (i < s.Length && s[i] == '}') { i++; break; }
            }
            return d;
        }

        private static string ParseString(string s, ref int i)
        {
            // Skips the opening quote and reads up to the closing one; an unterminated string
            // returns what was read before the end of the line.
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '\\')
                {
                    if (i >= s.Length) break;
                    char e = s[i++];
                    switch (e)
                    {
                        case '"':  sb.Append('"');  break;
                        case '\\': sb.Append('\\'); break;
                        case '/':  sb.Append('/');  break;
                        case 'n':  sb.Append('\n'); break;
                        case 'r':  sb.Append('\r'); break;
                        case 't':  sb.Append('\t'); break;
                        case 'u':
                        {
                            string hex = s.Substring(i, 4);
                            i += 4;
                            sb.Append((char)int.Parse(hex, System.Globalization.NumberStyles.HexNumber));
                            break;
                        }
                        // Any other escaped character is kept as itself, so \b comes out as the
                        // letter b.
                        default: sb.Append(e); break;
                    }
                }
                else if (c == '"') break;
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Consumes digits, sign, point and exponent characters, then prefers int: "42" gives int
        /// 42, "1e3" and "3000000000" give double, and text neither can parse gives 0.
        /// </summary>
        private static object? ParseNumber(string s, ref int i)
        {
            var start = i;
            while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '-' || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '+')) i++;
            var str = s.Substring(start, i - start);
            if (int.TryParse(str, out var iv)) return iv;
            if (double.TryParse(str, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var dv)) return dv;
            return 0;
        }

        /// <summary>
        /// Checks for the four-letter true first and then the five-letter false; anything else
        /// returns false without advancing.
        /// </summary>
        private static object? ParseBool(string s, ref int i)
        {
            if (s.Substring(i, 4) == "true") { i += 4; return true; }
            if (s.Substring(i, 5) == "false") { i += 5; return false; }
            return false;
        }

        private static void SkipSpace(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\r' || s[i] == '\n')) i++;
        }
    }
}
