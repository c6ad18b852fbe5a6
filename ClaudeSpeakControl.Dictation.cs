using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.Recognition;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;

namespace ClaudeSpeak
{
    public partial class ClaudeSpeakControl : UserControl
    {
        void StartStt()
        {
            try
            {
                // The engine is built once and reused; later calls only restart recognition.
                if (_stt == null)
                {
                    // Throws if no en-US recognizer is installed. The outer catch reports the
                    // error to the page through sttError.
                    _stt = new SpeechRecognitionEngine(new System.Globalization.CultureInfo("en-US"));
                    _stt.LoadGrammar(new DictationGrammar());
                    _stt.SetInputToDefaultAudioDevice();
                    // Both silence timeouts use _cfgMicTimeout seconds. If the engine rejects the
                    // value, its defaults remain.
                    try { _stt.EndSilenceTimeout = TimeSpan.FromSeconds(_cfgMicTimeout); _stt.EndSilenceTimeoutAmbiguous = TimeSpan.FromSeconds(_cfgMicTimeout); } catch { }
                    _stt.SpeechRecognized += (s, e) =>
                    {
                        var txt = e.Result?.Text;
                        if (!string.IsNullOrWhiteSpace(txt))
                            RunOnUi(() => PushToPageAsync("window.sttResult", txt));
                    };
                }
                // Multiple mode keeps listening after each phrase until RecognizeAsyncStop.
                if (!_sttRunning) { _stt.RecognizeAsync(RecognizeMode.Multiple); _sttRunning = true; }
            }
            catch (Exception e) { _sttRunning = false; PushToPageAsync("window.sttError", e.Message); }
        }

        void StopStt()
        {
            // The flag is cleared in finally, so it resets even when stopping throws.
            try { if (_sttRunning) _stt?.RecognizeAsyncStop(); } catch { }
            finally { _sttRunning = false; }
        }

        // The mic transcribes into whatever terminal is active (main or an extra tab).
        void ResolveCurrentTerminal()
        {
            // A selected tab whose Tag isn't a TermInfo counts as the main terminal.
            var ti = (_bottomTabs.SelectedItem as TabItem)?.Tag as TermInfo;
            if (ti != null) { _sttActivePty = ti.Pty; _sttActiveView = ti.View; }
            else { _sttActivePty = _pty; _sttActiveView = termWeb; }
        }

        void StartSttClaude()
        {
            try { ResolveCurrentTerminal(); BeginSttRecord(); } catch { }
        }

        // Like PushToPageAsync, but passes a { key, text } object to the page function.
        void PushStt(string fn, string key, string text)
        {
            if (web?.CoreWebView2 == null) return;
            web.CoreWebView2.ExecuteScriptAsync(fn + "(" + JsonSerializer.Serialize(new { key, text }) + ")");
        }

        // Mirror the Claude input-box text to the speaker prompt area every second.
        void StartSttPolling()
        {
            // Guards against starting a second timer while one is running.
            if (_sttPollTimer != null) return;
            _sttPollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1000) };
            _sttPollTimer.Tick += (s, e) => { _ = PollSttTranscriptionAsync(); };
            _sttPollTimer.Start();
        }

        void StopSttPolling()
        {
            try { _sttPollTimer?.Stop(); } catch { }
            _sttPollTimer = null;
        }

        // One record per request, upserted by request key (Claude's session id + per-session
        // sequence No.). Each newer mirror of the same request replaces the record's text.
        void SttLogUpsert(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrEmpty(_sttKey)) return;
            var when = DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt");
            bool found = false;
            for (int i = 0; i < _sttLog.Count; i++)
            {
                // Each entry is [time, key, text], matched on the key. A repeat replaces the entry
                // in place, keeping the record's position but updating its time.
                if (_sttLog[i][1] == _sttKey)
                {
                    _sttLog[i] = new[] { when, _sttKey, text };
                    found = true;
                    break;
                }
            }
            if (!found)
                _sttLog.Add(new[] { when, _sttKey, text });
            WriteSttLog();
        }

        void WriteSttLog()
        {
            try
            {
                var sb = new StringBuilder();
                foreach (var e in _sttLog)
                    sb.Append('"').Append(e[0]).Append("\",\"").Append(e[1]).Append("\",\"").Append(e[2].Replace("\"", "\"\"")).Append("\"\n");
                File.WriteAllText(Path.Combine(_dir, "stt-debug.txt"), sb.ToString(), new UTF8Encoding(false));
            }
            catch { }
        }

        static string StripAnsi(string s)
        {
            string esc = Esc.ToString();
            // Removes CSI sequences, e.g. "\x1b[31m" or "\x1b[?25h". This runs before the broader
            // rule below so that rule doesn't strip only "\x1b[" and leave the parameters behind.
            s = Regex.Replace(s, esc + @"\[[0-9;?=]*[ -/]*[@-~]", "");
            // Any remaining ESC and the single character after it are dropped.
            s = Regex.Replace(s, esc + @".", "");
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                // Box-drawing and block characters (U+2500–U+259F) are frame art, not typed text.
                if (c >= '\u2500' && c <= '\u259F') continue;
                if (c == '●' || c == '·') continue;
                // Other control characters are dropped, except tab, newline and CR.
                if (c >= 32 || c == '\t' || c == '\n' || c == '\r') sb.Append(c);
            }
            return sb.ToString();
        }

        // Finds the transcription in the scraped screen: walks up from the bottom past rules,
        // blanks and the TUI's hint rows (tap to send, shortcuts, mode lines) and returns the
        // first line with at least two letters.
        static string ScrapeTranscription(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            var lines = raw.Split('\n');
            for (int i = lines.Length - 1; i >= 0; i--)
            {
                // Trims prompt markers and frame bars from both ends of the line.
                var ln = lines[i].Trim().Trim('>', ' ', '|', '\t').Trim();
                if (ln.Length < 2) continue;
                var ll = ln.ToLowerInvariant();
                // A line containing both "rec" and "tap" is treated as the recording hint and
                // skipped.
                if (ll.Contains("rec") && ll.Contains("tap")) continue;
                if (ll.Contains("tap to send") || ll.Contains("remote control") ||
                    ll.Contains("for shortcuts") || ll.Contains("auto mode") ||
                    ll.Contains("shift+tab") || ll.Contains("esc to") || ll.Contains("listening"))
                    continue;
                if (ll.StartsWith("?")) continue;
                int letters = 0;
                foreach (char ch in ln) if (char.IsLetter(ch)) letters++;
                // Needs at least two letters, so rows of symbols or bare counters are skipped.
                if (letters < 2) continue;
                return ln;
            }
            return "";
        }

        void SavePastedImage(string dataUrl)
        {
            try
            {
                int comma = dataUrl.IndexOf(',');
                if (comma < 0) return;
                string header = dataUrl.Substring(0, comma);
                string b64 = dataUrl.Substring(comma + 1);
                // The type is inferred from the data-URL header. Anything unrecognised is saved as
                // .png.
                string ext = header.IndexOf("jpeg", StringComparison.OrdinalIgnoreCase) >= 0 ? "jpg"
                    : header.IndexOf("gif", StringComparison.OrdinalIgnoreCase) >= 0 ? "gif"
                    : header.IndexOf("webp", StringComparison.OrdinalIgnoreCase) >= 0 ? "webp" : "png";
                // Invalid base64 throws, and the catch means nothing is saved or pushed.
                byte[] bytes = Convert.FromBase64String(b64);
                string dir = Path.Combine(Path.GetTempPath(), "ClaudeSpeak", "pasted");
                Directory.CreateDirectory(dir);
                string name = Path.Combine(dir, "img_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "." + ext);
                File.WriteAllBytes(name, bytes);
                PushToPageAsync("window.fileAdded", name);
            }
            catch { }
        }

        void PickFolder()
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Start in the configured working folder.
                if (!string.IsNullOrWhiteSpace(_cfgWorkDir) && System.IO.Directory.Exists(_cfgWorkDir))
                    dlg.SelectedPath = _cfgWorkDir;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    PushToPageAsync("window.folderPicked", dlg.SelectedPath);
            }
        }

        // Folder picker for a new-session tab's working folder.
        void PickFolderForView(WebView2CompositionControl view, string seed)
        {
            if (view?.CoreWebView2 == null) return;
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog())
            {
                // Without a usable seed, fall back to the configured working folder.
                if (string.IsNullOrWhiteSpace(seed) || !System.IO.Directory.Exists(seed))
                    seed = _cfgWorkDir;
                if (!string.IsNullOrWhiteSpace(seed) && System.IO.Directory.Exists(seed))
                    dlg.SelectedPath = seed;
                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                    view.CoreWebView2.ExecuteScriptAsync("window.setPickedFolder && window.setPickedFolder(" + JsonSerializer.Serialize(dlg.SelectedPath) + ")");
            }
        }

        void PickFile()
        {
            var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true };
            if (dlg.ShowDialog() == true)
                foreach (var f in dlg.FileNames)
                    PushToPageAsync("window.fileAdded", f);
        }

        private async Task PushToPageAsync(string fn, string arg)
        {
            if (web.CoreWebView2 == null) return;
            // The argument is serialized as a JSON string literal so any text passes to the page
            // unaltered.
            await web.CoreWebView2.ExecuteScriptAsync(fn + "(" + JsonSerializer.Serialize(arg) + ")");
        }

        public void Cleanup()
        {
            try { _idleTimer?.Stop(); } catch { }
            // Recognition is stopped before the engine is disposed. Each step has its own catch,
            // so one failure doesn't skip the rest.
            try { _stt?.RecognizeAsyncStop(); _stt?.Dispose(); } catch { }
            try { _pty?.Dispose(); } catch { }
            try { _codePty?.Dispose(); } catch { }
            try { _sttPollTimer?.Stop(); } catch { }
            try { foreach (var t in _extraTerms) t.Pty?.Dispose(); } catch { }
            // Blocks until _uiPosts is empty.
            try { Microsoft.VisualStudio.Shell.ThreadHelper.JoinableTaskFactory.Run(async () => { await _uiPosts.JoinTillEmptyAsync(); }); } catch { }
        }

        static readonly char Esc = '\x1b';
        static readonly FontFamily BadgeEmojiFont = new FontFamily("Segoe UI Emoji");
        static readonly FontFamily BadgeIconFont  = new FontFamily("Segoe MDL2 Assets");

        // Built-in (non-skill) Claude Code commands, for the gear menu.
        static readonly string[] MenuBuiltins = new[] {
            "add-dir","agents","autofix-pr","background","batch","branch","btw","chrome","claude-api","clear","code-review",
            "color","compact","config","context","copy","cost","debug","deep-research","desktop","diff","doctor","effort",
            "exit","export","fast","feedback","fewer-permission-prompts","focus","fork","goal","heapdump","help","hooks","ide",
            "init","insights","install-github-app","install-slack-app","keybindings","login","logout","loop","mcp","memory",
            "mobile","model","passes","permissions","plan","plugin","powerup","privacy-settings","radio","recap","release-notes",
            "reload-plugins","reload-skills","remote-control","remote-env","rename","resume","review","rewind","run",
            "run-skill-generator","sandbox","schedule","scroll-speed","security-review","setup-bedrock","setup-vertex","simplify",
            "skills","stats","status","statusline","stickers","stop","tasks","team-onboarding","teleport","terminal-setup","theme",
            "tui","ultraplan","ultrareview","upgrade","usage","usage-credits","verify","voice","web-setup","workflows" };
        // Names with mixed letter case don't survive Title Case (MCP, IDE, TUI ...).
        static readonly Dictionary<string, string> MenuLabelOverrides = new Dictionary<string, string>
        {
            {"mcp","MCP"}, {"ide","IDE"}, {"tui","TUI"}, {"btw","BTW"}, {"claude-api","Claude API"},
            {"pr-comments","PR Comments"}, {"install-github-app","GitHub App"}, {"install-slack-app","Slack App"}
        };
        /// <summary>
        /// Line breaks become spaces. Text over 60 chars is cut to 60, trailing spaces are trimmed
        /// and "..." is added, so 75 chars become at most 63.
        /// </summary>
        internal static string ClipOneLine(string s) { s = s.Replace("\r", " ").Replace("\n", " ").Trim(); return s.Length > 60 ? s.Substring(0, 60).TrimEnd() + "..." : s; }
        // Default gear-menu commands.
        static readonly string[] MenuDefault = new[] { "resume","help","clear","compact","model","cost","context","init","review" };

        sealed class MenuCfg
        {
            /// <summary>
            /// applyAll defaults to true when menu.json doesn't contain it.
            /// </summary>
            public bool applyAll { get; set; } = true;
            public List<string> order { get; set; } = new List<string>();   // canonical key order
            public List<string> enabled { get; set; } = new List<string>();  // shown ones (order preserved)
        }

        sealed class MenuState
        {
            public List<string> order = new List<string>();                  // ALL items, canonical order
            public HashSet<string> enabled = new HashSet<string>();           // shown ones
        }

        private void ApplyTermStyle() { ApplyTermStyleAsync(); }
        private void SendLogin() { SendSlashCommandAsync("/login",  true); }
        private void SendHelp() { SendSlashCommandAsync("/help",  false); }
        private void SendResume() { SendSlashCommandAsync("/resume",true); }

        private void ClearTermHover()
        {
            try { termWeb.CoreWebView2?.ExecuteScriptAsync("window.clearCmdHover && window.clearCmdHover()"); } catch { }
            foreach (var t in _extraTerms)
                try { t.View.CoreWebView2?.ExecuteScriptAsync("window.clearCmdHover && window.clearCmdHover()"); } catch { }
        }

        void PostPageSetup()
        {
            PushVersion();
            if (HostFontPx.HasValue && HostFontPx.Value > 0)
                PushToPageAsync("window.hostFont", HostFontPx.Value.ToString());
            PushToPageAsync("window.setHostKind", IsVisualStudioHost ? "vs" : "standalone");
            if (web?.CoreWebView2 != null)
                web.CoreWebView2.ExecuteScriptAsync("window.setMailConfigured && window.setMailConfigured(" + (LoadSmtpConfig() != null ? "true" : "false") + ")");
            // Sessions with their own listen override get their auto-switch setting pushed.
            foreach (var kv in _sessSettings)
                if (kv.Value.listenOverride) PushSessionAutoSwitch(kv.Key);
        }

        // ----- Terminal tabs -----

        // A resume request for a terminal tab.
        sealed class ResumeReq
        {
            public ConPtySession Pty;
            public WebView2CompositionControl View;
            public string Opt = "";
            public string Sid = "";
        }

        sealed class TermInfo
        {
            public WebView2CompositionControl View;
            public ConPtySession Pty;
            public string Name = "";
            public string SessionId = "";
            public string ResumeId = "";
            public string WorkDir = "";
            public string TermType = "";   // Terminal-tab type this tab was opened with
            public string Model = "";      // this tab's model
            public short Cols, Rows;       // last grid size drawn, to suppress no-op resizes
            public MenuState Menu;         // per-session slash-command gear
            public TextBlock Badge;        // session-type bubble on the tab
            public TextBlock NameBlock;    // tab name
            public TextBlock GearBlock;    // per-session slash-command gear
            public bool Muted;             // speaker toggled off: replies not read aloud
            public bool SkipPermsSet;      // skip permissions decided for this tab
            public bool SkipPerms;         // skip permissions for this tab
            public SessSet PendingOverride;// per-session speech settings to apply as the tab comes up
            public bool IsUpdate;          // this tab was opened to update Claude Code
            public bool ResumeActionDone;  // the tab's resume action has run
        }

        // An open tab: name, session id and working folder.
        sealed class OpenSess
        {
            public string name { get; set; } = "";
            public string sid { get; set; } = "";
            public string workDir { get; set; } = "";
        }

        // Per-session speak settings. "Set" flags mean the item was chosen for this session;
        // otherwise the session inherits the app-wide setting.
        sealed class SessSet
        {
            public int size { get; set; }
            public bool playInterSet { get; set; } public bool playInter { get; set; }
            public bool autoSwitchSet { get; set; } public bool autoSwitchToSpeak { get; set; } public bool switchToSpeaker { get; set; }
            public bool claudeOverride { get; set; } public bool listenOverride { get; set; }
            public bool skipPerms { get; set; }
            public string bg { get; set; } = ""; public string fg { get; set; } = ""; public string font { get; set; } = "";
            public string termType { get; set; } = ""; public string model { get; set; } = ""; public string name { get; set; } = ""; public string voice { get; set; } = "";
            public string resume { get; set; } = "";
            public bool autoLoad { get; set; }
            public bool autoUpdate { get; set; }
            public string workDir { get; set; } = "";
            public bool lsnEnable { get; set; } = true;
            public bool highlight { get; set; } = true;
            public string hlColor { get; set; } = "";
            public int switchDelay { get; set; } = -1;
        }

        // A Speak session: id, name, working folder and model.
        sealed class SpeakSess
        {
            public string sid { get; set; } = "";
            public string name { get; set; } = "";
            public string workDir { get; set; } = "";
            public string model { get; set; } = "";
        }

        // Cumulative in/out token totals for one session's transcript, cached by file stamp.
        sealed class UsageStat
        {
            public long Mtime, Len, InTok, OutTok;
        }

        // Tab strip: children share the width equally when they all fit, otherwise each
        // gets its desired width.
        sealed class TabStripPanel : Panel
        {
            protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
            {
                double w = 0, h = 0;
                foreach (System.Windows.UIElement c in InternalChildren)
                {
                    // Each child is measured with unlimited width, so DesiredSize is its natural
                    // width.
                    c.Measure(new System.Windows.Size(double.PositiveInfinity, availableSize.Height));
                    w += c.DesiredSize.Width;
                    if (c.DesiredSize.Height > h) h = c.DesiredSize.Height;
                }
                return new System.Windows.Size(w, h);
            }
            protected override System.Windows.Size ArrangeOverride(System.Windows.Size finalSize)
            {
                int n = InternalChildren.Count;
                if (n == 0) return finalSize;
                double total = 0;
                foreach (System.Windows.UIElement c in InternalChildren) total += c.DesiredSize.Width;
                // Equal slots apply only when the natural widths total less than the available
                // width minus 0.5 px. A wide tab can then be squeezed: desired widths 300, 20 and
                // 20 in 400 px each get 133.3. Widths of 80, 80 and 80 in 200 px keep 80 each, and
                // the 240 px strip scrolls.
                bool equal = total < finalSize.Width - 0.5;
                double slot = finalSize.Width / n, x = 0;
                foreach (System.Windows.UIElement c in InternalChildren)
                {
                    double w = equal ? slot : c.DesiredSize.Width;
                    c.Arrange(new System.Windows.Rect(x, 0, w, finalSize.Height));
                    x += w;
                }
                return finalSize;
            }
        }

        sealed class SmtpConfig
        {
            public string host { get; set; } = "";
            public int port { get; set; } = 587;
            public bool ssl { get; set; } = true;
            public string user { get; set; } = "";
            public string password { get; set; } = "";
            public string from { get; set; } = "";
            public string to { get; set; } = "";
        }

        sealed class HistEntry
        {
            public long t { get; set; }
            public string id { get; set; } = "";
            public string dir { get; set; } = "";
            public string text { get; set; } = "";
            public string key { get; set; } = "";
        }

        void BeginSttRecord()
        {
            // Escape, then Ctrl+U (0x15), are the clearing keystrokes sent to the active terminal.
            try { _sttActivePty?.Write(Esc.ToString()); _sttActivePty?.Write("\x15"); }
            catch { }
            // the new request starts with nothing mirrored
            _lastSttMirror = ""; _sttEmptyPolls = 0; _sttStablePolls = 0;
            // Request No.: Claude's session id + a per-session sequence; the log key is built from these.
            string sid = ActiveSessionId();
            if (string.IsNullOrEmpty(sid)) sid = "main";
            // A per-session counter: the third request in session "abc" gets key "abc:3". Without
            // a session id, all requests share "main".
            int q; _sttReqBySession.TryGetValue(sid, out q); _sttReqBySession[sid] = q = q + 1;
            _sttKey = sid + ":" + q;
            // Let the clearing keystrokes draw the empty box, then turn recording on so the
            // fresh (empty) screen is the baseline and only what the user says counts.
            var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(180) };
            // The timer stops on its first tick, so it fires once.
            t.Tick += (s, e) => { t.Stop(); _sttRecording = true; _sttActivePty?.Write(" "); StartSttPolling(); };
            t.Start();
        }

        async System.Threading.Tasks.Task PollSttTranscriptionAsync()
        {
            if (!_sttRecording || _sttActiveView?.CoreWebView2 == null) return;
            string json;
            try { json = await _sttActiveView.CoreWebView2.ExecuteScriptAsync("window.termScrapeInput && window.termScrapeInput()"); }
            catch { return; }
            string text = null;
            // Unparseable or null script output leaves text null, and it is handled like an empty
            // box.
            try { text = ScrapeTranscription(StripAnsi(JsonSerializer.Deserialize<string>(json))); } catch { }
            if (string.IsNullOrWhiteSpace(text))
            {
                // Box emptied after text was mirrored: treat it as the user sending it.
                if (!string.IsNullOrWhiteSpace(_lastSttMirror) && ++_sttEmptyPolls >= 2)
                    HandleSttAutoSubmit();
                return;
            }
            _sttEmptyPolls = 0;
            // Polls run 1 s apart. With _cfgMicTimeout 3, unchanged text is finalized and sent
            // about 3 s after its last change.
            if (text == _lastSttMirror) { if (++_sttStablePolls >= _cfgMicTimeout) FinalizeSttAsync(true); return; }
            _sttStablePolls = 0;
            _lastSttMirror = text;
            // mirror into the same request record the log uses
            PushStt("window.sttMirror", _sttKey, text);
            SttLogUpsert(text);
        }

        // The user sent the prompt while the mic was on: stop polling, send two Escapes and
        // tell the page to auto-submit.
        void HandleSttAutoSubmit()
        {
            _sttRecording = false;
            StopSttPolling();
            string esc = Esc.ToString();
            try { _sttActivePty?.Write(esc); _sttActivePty?.Write(esc); } catch { }
            PushStt("window.sttAutoSubmit", _sttKey, "");
            _lastSttMirror = "";
        }

        void StopSttClaude()
        {
            FinalizeSttAsync(false);
        }

        // Ends the request BeginSttRecord began: the space that started Claude's recording stops
        // it; with submit, Enter sends the dictated prompt, else it stays in the input box.
        async System.Threading.Tasks.Task FinalizeSttAsync(bool submit)
        {
            // The flag makes this a no-op once finalized or auto-submitted, so the stop space is
            // never sent twice.
            if (!_sttRecording) return;
            _sttRecording = false;
            StopSttPolling();
            string text = _lastSttMirror;
            _lastSttMirror = "";
            try { _sttActivePty?.Write(" "); } catch { }
            // The last mirrored text is logged before the delay, even when nothing is submitted.
            SttLogUpsert(text);
            if (!submit) return;
            // Enter follows 300 ms after the stop space instead of arriving together with it.
            await System.Threading.Tasks.Task.Delay(300);
            try { _sttActivePty?.Write("\r"); } catch { }
            PushStt("window.sttAutoSubmit", _sttKey, text);
        }
    }
}
