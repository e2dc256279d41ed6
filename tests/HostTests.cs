/*
 * Integration tests that start the host program under mono with the stub engine, write JSON
 * command lines to its stdin and check the JSON lines it writes back: replies matched by id, and
 * unprompted frame, url and title lines. They also check the PostMessage traces it writes to
 * stderr. Host wraps one such process, with two background threads that feed stdout and stderr
 * into blocking queues. Next consumes stdout strictly in order and records each line it takes in
 * Seen, so a line skipped while waiting for another type is gone for later waits. Each test owns
 * one Host, and disposing it sends stop and kills the process tree if it has not exited within 5
 * s.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Nova.TridentHost.Tests
{
    /// <summary>
    /// Starts Program.exe under mono the way the README's start command does, from the repo's root
    /// with the stand-ins of stubs/, and talks to it in JSON lines.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        /// <summary>
        /// Four levels above the test output folder, which is the repo root when tests build into a
        /// folder such as tests/bin/Debug/&lt;framework&gt;/.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
        private readonly Process _process;
        /// <summary>
        /// Filled by the pump threads and drained by the test thread; once a stream ends
        /// CompleteAdding is called, so a TryTake on the empty queue returns false at once instead
        /// of waiting out its timeout.
        /// </summary>
        private readonly BlockingCollection<string> _lines = new();
        private readonly BlockingCollection<string> _errors = new();
        /// <summary>
        /// Every stdout line taken by Next, in order, including the lines it skipped; used for
        /// timeout messages and to prove that no other output came before a reply.
        /// </summary>
        public readonly List<string> Seen = new();

        public Host()
        {
            // The program path is relative, so it resolves only because the process starts with
            // Root as its working directory.
            var info = new ProcessStartInfo("mono", "src/bin/Debug/net48/Program.exe")
            {
                WorkingDirectory = Root,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            info.Environment["MONO_BROWSER_ENGINE"] = "webkit";
            // These are relative paths too, so they reach the stubs build only because the child
            // runs in Root.
            info.Environment["MONO_PATH"] = "stubs/bin/Debug/net48";
            info.Environment["LD_LIBRARY_PATH"] = "stubs/bin/Debug/net48";
            _process = Process.Start(info)!;
            // Read without BOM detection, so a BOM would show as the first character.
            Pump(new StreamReader(_process.StandardOutput.BaseStream, new UTF8Encoding(false), false), _lines);
            Pump(_process.StandardError, _errors);
            // The constructor blocks for up to 30 s until the host prints its first line, so each
            // test starts after that line; on timeout, or if stdout closes first, First is empty.
            First = _lines.TryTake(out var first, TimeSpan.FromSeconds(30)) ? first : "";
        }

        /// <summary>The first stdout line, read before any command is written.</summary>
        public string First { get; }

        /// <summary>
        /// Each stream gets its own thread, so a full stderr pipe cannot stall the child while the
        /// test waits on stdout. IsBackground keeps a ReadLine that is still blocked from holding
        /// the test process open.
        /// </summary>
        private static void Pump(StreamReader reader, BlockingCollection<string> into) =>
            new System.Threading.Thread(() =>
            {
                string? line;
                while ((line = reader.ReadLine()) != null) into.Add(line);
                into.CompleteAdding();
            }) { IsBackground = true }.Start();

        public void Send(string line)
        {
            // Appends a bare \n, whatever the test platform's NewLine is.
            _process.StandardInput.Write(line + "\n");
            _process.StandardInput.Flush();
        }

        /// <summary>Reads stdout lines until one of type t passes the check; every line read lands in Seen.</summary>
        public JsonElement Next(string t, Func<JsonElement, bool>? check = null, int ms = 20000)
        {
            // One deadline covers the whole wait, not each line: with ms 20000, after 15 s of
            // skipped frames only 5000 ms remain. Math.Max turns a passed deadline into 0, a
            // non-blocking poll, instead of a negative timeout.
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            while (_lines.TryTake(out var line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                Seen.Add(line);
                // Every stdout line must be JSON with a string t, or this throws instead of
                // skipping the line.
                var e = JsonDocument.Parse(line).RootElement;
                if (e.GetProperty("t").GetString() == t && (check == null || check(e))) return e;
            }
            // Each seen line is cut to 200 characters, so base64 frame data does not swamp the
            // message.
            throw new TimeoutException("no " + t + " line; seen: " + string.Join("\n", Seen.Select(s => s.Length > 200 ? s[..200] : s)));
        }

        public JsonElement Call(string line, string id)
        {
            Send(line);
            // JsonElement.ToString gives a string's bare text and a number's raw text, so both "a"
            // and 1 match their ids; an id written as 2.0 would only match "2.0".
            return Next("reply", e => e.TryGetProperty("id", out var i) && i.ToString() == id);
        }

        /// <summary>
        /// True when no line of type t arrives within ms. Any other lines that arrive meanwhile are
        /// consumed, and a matching line is consumed as well.
        /// </summary>
        public bool Quiet(string t, int ms)
        {
            try { Next(t, null, ms); return false; }
            catch (TimeoutException) { return true; }
        }

        /// <summary>Waits for a stderr line that holds the given text.</summary>
        public string Error(string text)
        {
            // Lines without the text are dropped; the 10 s limit applies to each line, not to the
            // whole wait.
            while (_errors.TryTake(out var line, 10000))
                if (line.Contains(text)) return line;
            throw new TimeoutException("no stderr line with " + text);
        }

        public bool Exited(out int code)
        {
            // The code is -1 when the process is still running after 10 s.
            code = _process.WaitForExit(10000) ? _process.ExitCode : -1;
            return _process.HasExited;
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // Sends stop only while the process runs; the IOException is swallowed for a stdin
                // pipe that is already closed.
                try { Send("{\"t\":\"stop\"}"); } catch (IOException) { }
                // Kill(true) takes the whole process tree.
                if (!_process.WaitForExit(5000)) _process.Kill(true);
            }
            _process.Dispose();
        }
    }

    public class HostTests
    {
        /// <summary>
        /// These throw when the property is absent, which fails the test.
        /// </summary>
        private static bool Ok(JsonElement e) => e.GetProperty("ok").GetBoolean();
        private static string Message(JsonElement e) => e.GetProperty("message").GetString()!;
        private static int ViewId(JsonElement e) => e.GetProperty("viewId").GetInt32();

        [Fact]
        public void Start_SendsReadyWithoutBomWritesEmulationAndStopExits()
        {
            // Under mono the emulated registry lives as XML files below HOME; deleting the file
            // first means the content checked below was written by this start.
            var values = Path.Combine(Environment.GetEnvironmentVariable("HOME")!, ".mono/registry/CurrentUser/software/microsoft",
                "internet explorer/main/featurecontrol/feature_browser_emulation/values.xml");
            File.Delete(values);
            using var host = new Host();
            // Host reads stdout without BOM detection, so a UTF-8 BOM would sit as U+FEFF ahead of
            // the brace and fail this.
            Assert.StartsWith("{", host.First);
            var ready = JsonDocument.Parse(host.First).RootElement;
            Assert.Equal("ready", ready.GetProperty("t").GetString());
            Assert.Equal("trident", ready.GetProperty("kernel").GetString());
            var xml = File.ReadAllText(values);
            Assert.Contains("Program.exe", xml);
            Assert.Contains("11001", xml);

            // Stop still answers its id before the process exits with code 0.
            Assert.True(Ok(host.Call("{\"t\":\"stop\",\"id\":1}", "1")));
            Assert.True(host.Exited(out var code));
            Assert.Equal(0, code);
        }

        [Fact]
        public void Create_AutomaticExplicitRepeatedAndNumberRules()
        {
            using var host = new Host();
            var auto = host.Call("{\"t\":\"create\",\"id\":\"a\"}", "a");
            Assert.True(Ok(auto));
            Assert.Equal("a", auto.GetProperty("id").GetString());
            // With no viewId, the first view in a fresh process gets 1.
            Assert.Equal(1, ViewId(auto));
            Assert.Equal(5, ViewId(host.Call("{\"t\":\"create\",\"id\":2,\"viewId\":\"5\"}", "2")));
            // A viewId of 5.9 truncates to 5, and creating an existing view again is still ok and
            // returns the same id.
            var again = host.Call("{\"t\":\"create\",\"id\":3,\"viewId\":5.9}", "3");
            Assert.True(Ok(again));
            Assert.Equal(5, ViewId(again));
            // Unrelated fields of any shape are ignored, including a nested array with a "]"
            // inside a string and a null, even when they come before t.
            Assert.Equal(6, ViewId(host.Call("{\"tags\":[1,[\"]\"]],\"note\":null,\"t\":\"create\",\"id\":4,\"viewId\":6}", "4")));
        }

        [Fact]
        public void ResizeAndActivate_UnknownViewIsAnError()
        {
            using var host = new Host();
            Assert.Equal("viewId 不存在：42", Message(host.Call("{\"t\":\"resize\",\"id\":1,\"viewId\":42,\"w\":10,\"h\":10}", "1")));
            Assert.Equal("viewId 不存在：42", Message(host.Call("{\"t\":\"activate\",\"id\":2,\"viewId\":42}", "2")));
            host.Call("{\"t\":\"create\",\"id\":3,\"viewId\":2,\"w\":4,\"h\":3}", "3");
            // Activate truncates 2.9 to 2 in the same way create does.
            var activated = host.Call("{\"t\":\"activate\",\"id\":4,\"viewId\":2.9}", "4");
            Assert.True(Ok(activated));
            Assert.Equal(2, ViewId(activated));
        }

        [Fact]
        public void Frames_SentOnActivateOnlyOnChangeAndAfterResize()
        {
            using var host = new Host();
            host.Call("{\"t\":\"create\",\"id\":1,\"viewId\":1,\"w\":4,\"h\":3}", "1");
            host.Call("{\"t\":\"activate\",\"id\":2,\"viewId\":1}", "2");
            var frame = host.Next("frame");
            Assert.Equal(1, ViewId(frame));
            Assert.Equal("bgra", frame.GetProperty("format").GetString());
            Assert.Equal((4, 3), (frame.GetProperty("w").GetInt32(), frame.GetProperty("h").GetInt32()));
            // The frame is BGRA, so its data holds w*h*4 bytes: 4*3*4 = 48.
            Assert.Equal(4 * 3 * 4, Convert.FromBase64String(frame.GetProperty("data").GetString()!).Length);
            // Nothing has changed, so no second frame may follow within 600 ms.
            Assert.True(host.Quiet("frame", 600));

            // A string "5" and 2.9 give 5x2, that is 5*2*4 = 40 bytes, and seq rises by exactly
            // one.
            Assert.True(Ok(host.Call("{\"t\":\"resize\",\"id\":3,\"viewId\":1,\"w\":\"5\",\"h\":2.9}", "3")));
            var resized = host.Next("frame");
            Assert.Equal((5, 2), (resized.GetProperty("w").GetInt32(), resized.GetProperty("h").GetInt32()));
            Assert.Equal(5 * 2 * 4, Convert.FromBase64String(resized.GetProperty("data").GetString()!).Length);
            Assert.Equal(frame.GetProperty("seq").GetInt32() + 1, resized.GetProperty("seq").GetInt32());
        }

        [Fact]
        public void Destroy_UnknownIsOkAndActiveViewStopsFrames()
        {
            using var host = new Host();
            // Destroying a view that does not exist still answers ok.
            Assert.True(Ok(host.Call("{\"t\":\"destroy\",\"id\":1,\"viewId\":99}", "1")));
            host.Call("{\"t\":\"create\",\"id\":2,\"viewId\":1,\"w\":3,\"h\":3}", "2");
            host.Call("{\"t\":\"activate\",\"id\":3,\"viewId\":1}", "3");
            host.Next("frame");
            Assert.True(Ok(host.Call("{\"t\":\"destroy\",\"id\":4,\"viewId\":1}", "4")));
            // Once the active view is gone, no frames arrive and it can no longer be activated.
            Assert.True(host.Quiet("frame", 600));
            Assert.Equal("viewId 不存在：1", Message(host.Call("{\"t\":\"activate\",\"id\":5,\"viewId\":1}", "5")));
        }

        [Fact]
        public void Protocol_UnknownCommandBadLinesAndEvalBeforeNavigation()
        {
            using var host = new Host();
            host.Send("not json");
            host.Send("{\"id\":7}");
            Assert.Equal("未知指令：bogus", Message(host.Call("{\"t\":\"bogus\",\"id\":8}", "8")));
            // Seen holds only the bogus reply, so neither the non-JSON line nor the line without t
            // produced any output ahead of it.
            Assert.Single(host.Seen);
            host.Call("{\"t\":\"create\",\"id\":9,\"viewId\":1}", "9");
            // A view that was created but never navigated refuses eval.
            Assert.Equal("视图未就绪", Message(host.Call("{\"t\":\"eval\",\"id\":10,\"viewId\":1,\"code\":\"1\"}", "10")));
        }

        [Fact]
        public void Navigate_RepliesThenSendsUrlAndTitle()
        {
            var page = Path.Combine(Path.GetTempPath(), "trident-host-test.html");
            File.WriteAllText(page, "<html><head><title>T</title></head><body>x</body></html>");
            var url = new Uri(page).AbsoluteUri;
            using var host = new Host();
            host.Call("{\"t\":\"create\",\"id\":1,\"viewId\":3,\"w\":4,\"h\":3}", "1");
            // Next reads in order, so the url and title lines must come after this reply; the stub
            // posts its load events only after the command returns.
            var reply = host.Call("{\"t\":\"navigate\",\"id\":2,\"viewId\":3,\"url\":\"" + url + "\"}", "2");
            Assert.True(Ok(reply));
            Assert.Equal(3, ViewId(reply));
            Assert.Equal(url, host.Next("url").GetProperty("url").GetString());
            Assert.Equal(3, ViewId(host.Next("title")));
            Assert.Equal("viewId 不存在：42", Message(host.Call("{\"t\":\"navigate\",\"id\":3,\"viewId\":42,\"url\":\"" + url + "\"}", "3")));
        }

        [Fact]
        public void Eval_ResultScriptErrorAndUnknownView()
        {
            using var host = new Host();
            host.Call("{\"t\":\"create\",\"id\":1,\"viewId\":1,\"w\":4,\"h\":3}", "1");
            host.Call("{\"t\":\"navigate\",\"id\":2,\"viewId\":1,\"url\":\"about:blank\"}", "2");
            // Waiting for the title means the load has run and a script engine exists before eval.
            host.Next("title");
            var result = host.Call("{\"t\":\"eval\",\"id\":3,\"viewId\":1,\"code\":\"6*7\"}", "3");
            Assert.True(Ok(result));
            // The number 42 comes back as the string "42".
            Assert.Equal("42", result.GetProperty("result").GetString());
            var failed = host.Call("{\"t\":\"eval\",\"id\":4,\"viewId\":1,\"code\":\"nope()\"}", "4");
            Assert.False(Ok(failed));
            Assert.Contains("nope", Message(failed));
            // An unknown view gets the not-ready message here, not the unknown-viewId message.
            Assert.Equal("视图未就绪", Message(host.Call("{\"t\":\"eval\",\"id\":5,\"viewId\":9,\"code\":\"1\"}", "5")));
        }

        [Fact]
        public void Input_MouseGoesOnlyToTheActiveView()
        {
            using var host = new Host();
            host.Call("{\"t\":\"create\",\"id\":1,\"viewId\":1,\"w\":40,\"h\":30}", "1");
            host.Call("{\"t\":\"create\",\"id\":2,\"viewId\":2,\"w\":40,\"h\":30}", "2");
            host.Call("{\"t\":\"activate\",\"id\":3,\"viewId\":1}", "3");
            Assert.True(Ok(host.Call("{\"t\":\"input\",\"id\":4,\"viewId\":1,\"kind\":\"mouse\",\"type\":\"down\",\"x\":10,\"y\":20}", "4")));
            // The trace ends with message, wParam and lParam in hex; 0x201 is WM_LBUTTONDOWN, and
            // lParam packs y in the high word and x in the low word: 20<<16 | 10 = 0x14000a.
            Assert.EndsWith(" 0x201 0x0 0x14000a", host.Error("PostMessage"));
            // Without a type the host posts WM_MOUSEMOVE (0x200), and 1.5 and 2.5 truncate to 1
            // and 2, giving 0x20001.
            host.Call("{\"t\":\"input\",\"id\":6,\"viewId\":1,\"kind\":\"mouse\",\"x\":1.5,\"y\":2.5}", "6");
            Assert.EndsWith(" 0x200 0x0 0x20001", host.Error("PostMessage"));
            // Input for a view that is not active is refused.
            Assert.Equal("目标视图不可接收输入", Message(host.Call("{\"t\":\"input\",\"id\":5,\"viewId\":2,\"kind\":\"mouse\",\"type\":\"down\"}", "5")));
        }

        [Fact]
        public void Input_KeyTextAndWheelPostTheirMessages()
        {
            using var host = new Host();
            host.Call("{\"t\":\"create\",\"id\":1,\"viewId\":1,\"w\":40,\"h\":30}", "1");
            host.Call("{\"t\":\"activate\",\"id\":2,\"viewId\":1}", "2");
            // With no viewId, the input goes to the active view; Enter posts WM_KEYDOWN with
            // virtual key 0xd.
            host.Call("{\"t\":\"input\",\"id\":3,\"kind\":\"key\",\"key\":\"Enter\",\"type\":\"down\"}", "3");
            Assert.EndsWith(" 0x100 0xd 0x0", host.Error("PostMessage"));
            host.Call("{\"t\":\"input\",\"id\":4,\"kind\":\"key\",\"key\":\"a\",\"type\":\"down\"}", "4");
            // Pressing a printable key posts WM_KEYDOWN with VK 0x41 and then WM_CHAR with the
            // character 'a' (0x61); key up posts only WM_KEYUP.
            Assert.EndsWith(" 0x100 0x41 0x0", host.Error("PostMessage"));
            Assert.EndsWith(" 0x102 0x61 0x0", host.Error("PostMessage"));
            host.Call("{\"t\":\"input\",\"id\":7,\"kind\":\"key\",\"key\":\"a\",\"type\":\"up\"}", "7");
            Assert.EndsWith(" 0x101 0x41 0x0", host.Error("PostMessage"));
            host.Call("{\"t\":\"input\",\"id\":5,\"kind\":\"text\",\"text\":\"hi\"}", "5");
            // Text posts one WM_CHAR per character: 'h' is 0x68 and 'i' is 0x69.
            Assert.EndsWith(" 0x102 0x68 0x0", host.Error("PostMessage"));
            Assert.EndsWith(" 0x102 0x69 0x0", host.Error("PostMessage"));
            host.Call("{\"t\":\"input\",\"id\":6,\"kind\":\"wheel\",\"deltaX\":8,\"deltaY\":-120}", "6");
            // WM_MOUSEWHEEL carries deltaY in the high word of wParam: -120<<16, sign-extended to
            // 64 bits, gives 0xffffffffff880000. deltaX 8 then posts WM_MOUSEHWHEEL (0x20e) with
            // 8<<16 = 0x80000.
            Assert.EndsWith(" 0x20a 0xffffffffff880000 0x0", host.Error("PostMessage"));
            Assert.EndsWith(" 0x20e 0x80000 0x0", host.Error("PostMessage"));
        }
    }
}
