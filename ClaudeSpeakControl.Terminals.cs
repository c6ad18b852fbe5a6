/*
 * Hosts and routes the control's embedded terminals: the main Claude terminal, a shell-based Code
 * terminal, extra session tabs, and file tabs that open an editor page. InitializeAsync prepares
 * temp folders, wires two WebView2 views to local HTML pages, and navigates them. JSON messages
 * posted by those pages are parsed and dispatched by their "type" to PTY writes, resizes, and
 * session-drawer or menu handlers. Each terminal's ConPtySession output is base64-encoded and
 * pushed back to its page through a script call run inside PostToUi. Terminal PTYs start lazily on
 * the first resize message, and tab closing keeps _extraTerms, _pendingInstances and the tab
 * control in step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Speech.Synthesis;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ClaudeSpeak
{
    public partial class ClaudeSpeakControl : UserControl
    {
        async Task InitializeAsync()
        {
            // Everything lives under a ClaudeSpeak folder in the temp directory, and
            // CreateDirectory does nothing when the folder already exists, so running this again
            // is harmless.
            _dir = Path.Combine(Path.GetTempPath(), "ClaudeSpeak");
            Directory.CreateDirectory(_dir);
            _file = Path.Combine(_dir, "message.txt");
            // The queue folder gets a subfolder per HostKey() value, so hosts with different keys
            // keep separate queue folders.
            _queueDir = Path.Combine(_dir, "queue", HostKey());
            Directory.CreateDirectory(_queueDir);
            EnsureScopedHook();
            // Handlers are attached only after EnsureWebViewAsync returns, because CoreWebView2 is
            // null until the view has been initialized.
            await EnsureWebViewAsync(web);
            web.CoreWebView2.WebMessageReceived += OnWebMessage;
            web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            var main = Path.Combine(BaseDir, "speak.html");
            string vs = GetType().Assembly.GetName().Version?.ToString() ?? "0";
            LogDiag($"init v{vs}  BaseDir={BaseDir}  speak.html exists={File.Exists(main)}");
            web.CoreWebView2.Navigate(new Uri(main).AbsoluteUri + CacheBust(main));
            // The terminal WebView2 is created after the main view's CoreWebView2.
            try { termWeb.CreationProperties = MakeWebViewProps(); } catch { }
            await EnsureWebViewAsync(termWeb);
            termWeb.CoreWebView2.WebMessageReceived += OnTermMessage;
            var termHtml = Path.Combine(BaseDir, "web", "term.html");
            termWeb.CoreWebView2.Navigate(new Uri(termHtml).AbsoluteUri + CacheBust(termHtml));
        }

        /// <summary>
        /// Handles messages from the main terminal page. Drawer-type messages are first offered to
        /// HandleSessionDrawerMsg, and only unclaimed types reach the switch. Malformed JSON, a
        /// non-string "type" or wrongly typed fields throw and are swallowed by the outer catch, so
        /// such messages are dropped.
        /// </summary>
        void OnTermMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string s = e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(s)) return;
                using var doc = System.Text.Json.JsonDocument.Parse(s);
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var te)) return;
                if (HandleSessionDrawerMsg(te.GetString(), root)) return;
                switch (te.GetString())
                {
                    // Keystrokes from xterm go to the main PTY and count as activity. If no PTY
                    // exists yet, the null-conditional drops the input.
                    case "in":
                        string data = root.TryGetProperty("data", out var de) ? de.GetString() : null;
                        if (data != null)
                        {
                            _lastActivityUtc = DateTime.UtcNow;
                            _pty?.Write(data);
                        }
                        break;
                    case "xtermfocus":
                        _termXtermFocused = root.TryGetProperty("focused", out var fe) && fe.GetBoolean();
                        break;
                    case "resize":
                        // Missing cols or rows default to 80x25. The int is cast to short
                        // unchecked, so only values inside short's range keep their meaning.
                        _termCols = (short)(root.TryGetProperty("cols", out var ce) ? ce.GetInt32() : 80);
                        _termRows = (short)(root.TryGetProperty("rows", out var re) ? re.GetInt32() : 25);
                        // The first resize, while _pty is still null, goes to MaybeStartPty. Every
                        // later resize only resizes the running PTY.
                        if (_pty == null) MaybeStartPty(); else _pty.Resize(_termCols, _termRows);
                        break;
                    case "ready":
                        RunOnUi(() => ApplySessionStyle(termWeb, _sessionId)); // ready = xterm fully initialized: reapply font/theme/caret
                        // The menu pushed to the main terminal comes from _mainMenu and the
                        // configured work directory, not from any TermInfo.
                        RunOnUi(() => PushCmdMenu(termWeb, _mainMenu, _cfgWorkDir));
                        break;
                    // ---- session drawer actions (main session view) ----
                    case "sessClaude": HandleSessClaude(root, _sessionId, true, null); break;
                    case "sessListen": HandleSessListen(root, _sessionId); break;
                    case "sessRestart": HandleSessRestart(true, null); break;
                    case "sessLogin": HandleSessLogin(true, null); break;
                    case "sessRename": HandleSessRename(root, true, null); break;
                    case "pickFolder": RunOnUi(() => PickFolderForView(termWeb, _cfgWorkDir)); break;
                    case "newSession": HandleNewSession(root); break;
                    case "runCmd":
                        string mcmd = root.TryGetProperty("cmd", out var mce) ? mce.GetString() : null;
                        // A menu command counts as activity, just like typed input, before it runs
                        // against the main PTY on the UI thread.
                        if (!string.IsNullOrWhiteSpace(mcmd)) { _lastActivityUtc = DateTime.UtcNow; RunOnUi(() => RunMenuCmd(_pty, mcmd)); }
                        break;
                    case "cmdToggle":
                        string mtk = root.TryGetProperty("key", out var mke) ? mke.GetString() : null;
                        bool mton = root.TryGetProperty("on", out var moe) && moe.GetBoolean();
                        if (!string.IsNullOrWhiteSpace(mtk)) RunOnUi(() => MenuToggle(mtk, mton, true, null, termWeb, _cfgWorkDir));
                        break;
                    case "cmdReorder":
                        // An empty or missing "order" array is ignored, so the menu order only
                        // changes on a non-empty list.
                        var morder = ReadStringArray(root, "order");
                        if (morder.Count > 0) RunOnUi(() => MenuReorder(morder, true, null, termWeb, _cfgWorkDir));
                        break;
                    case "cmdApplyAll":
                        bool maon = root.TryGetProperty("on", out var mae) && mae.GetBoolean();
                        RunOnUi(() => MenuApplyAll(maon));
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Tries the config workDir, then the CLAUDE_SPEAK_CWD variable, then a fixed project
        /// folder, then the user profile. Each candidate must name an existing folder. Example: an
        /// empty workDir plus a variable pointing to a deleted folder falls through to the fixed
        /// folder, or to the profile if that folder is absent too.
        /// </summary>
        string ResolveCwd()
        {
            // Prefer the persisted config workDir (live-editable)
            string cwd = _cfgWorkDir;
            if (string.IsNullOrWhiteSpace(cwd) || !Directory.Exists(cwd))
                cwd = Environment.GetEnvironmentVariable("CLAUDE_SPEAK_CWD");
            if (string.IsNullOrWhiteSpace(cwd) || !Directory.Exists(cwd))
                cwd = Directory.Exists(@"C:\Projects\BelmeTra") ? @"C:\Projects\BelmeTra" : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return cwd;
        }

        void StartCodePty()
        {
            // The Code shell is started only once: later calls return while _codePty is set, and
            // RestartCodePty clears it to allow a new one.
            if (_codePty != null) return;
            try
            {
                // If the page has not yet reported its size, the shell opens at 80x24.
                short cols = _codeCols > 0 ? _codeCols : (short)80;
                short rows = _codeRows > 0 ? _codeRows : (short)24;
                // Run in bash when one can be found ("-i" = interactive) and
                // fall back to Windows PowerShell otherwise.
                string bash = FindBash();
                // The bash path is quoted because the usual install folders contain spaces.
                string exe = bash != null ? $"\"{bash}\" -i" : "powershell.exe -NoLogo";
                _codePty = new ConPtySession();
                _codePty.Output += OnCodePtyOutput;
                _codePty.Start(exe, ResolveCwd(), cols, rows);
            }
            catch (Exception ex)
            {
                // A failure to start is shown as text in the Code terminal itself instead of being
                // thrown.
                WriteToCodeTerm(Encoding.UTF8.GetBytes($"\r\n[ClaudeSpeak] Could not start shell: {ex.Message}\r\n"));
            }
        }

        // Looks for bash in the usual Git for Windows locations, then on PATH.
        // Returns null when none is found.
        static string FindBash()
        {
            // The fixed install locations are checked before PATH, and each check is wrapped so
            // that an I/O error skips that candidate.
            foreach (var p in new[] { @"C:\Program Files\Git\bin\bash.exe", @"C:\Program Files\Git\usr\bin\bash.exe", @"C:\Program Files (x86)\Git\bin\bash.exe" })
            {
                try { if (File.Exists(p)) return p; } catch { }
            }
            try
            {
                // PATH is split on ';' with blank segments skipped. Each probe has its own try, so
                // a segment that makes Path.Combine or File.Exists throw does not end the search.
                foreach (var seg in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
                {
                    if (string.IsNullOrWhiteSpace(seg)) continue;
                    try
                    {
                        string b = Path.Combine(seg.Trim(), "bash.exe");
                        if (File.Exists(b)) return b;
                    }
                    catch { }
                }
            }
            catch { }
            // A null result makes StartCodePty fall back to PowerShell.
            return null;
        }

        // Restarts the Code shell: dispose the current one and start a fresh one
        // if the Code tab has already been opened.
        void RestartCodePty()
        {
            // Dispose errors are ignored, and the field is cleared so StartCodePty's guard lets a
            // new shell start.
            try { _codePty?.Dispose(); } catch { }
            _codePty = null;
            // This clears the page's Code terminal only if the page defines codeTermReset. The
            // call is skipped when the main view has no CoreWebView2.
            web.CoreWebView2?.ExecuteScriptAsync("window.codeTermReset && window.codeTermReset();");
            // If the Code tab was never opened, no shell starts here. ShowCodeTerminal starts it
            // on first visit.
            if (_codeTabActivated) StartCodePty();
        }

        void OnCodePtyOutput(byte[] bytes)
        {
            WriteToCodeTerm(bytes);
        }

        void WriteToCodeTerm(byte[] bytes)
        {
            // Base64 has no quotes or backslashes, so arbitrary output bytes fit safely inside the
            // JavaScript string literal built below.
            string b64 = Convert.ToBase64String(bytes);
            PostToUi(() =>
            {
                // The write is skipped if the view has no CoreWebView2 by the time the posted
                // action runs, and the page function is checked before calling.
                if (web.CoreWebView2 != null)
                    web.CoreWebView2.ExecuteScriptAsync($"window.codeTermWrite && window.codeTermWrite(\"{b64}\")");
            });
        }

        /// <summary>
        /// Only show=true has an effect. Passing false leaves the shell running.
        /// </summary>
        void ShowCodeTerminal(bool show)
        {
            if (show)
            {
                _codeTabActivated = true; // start the shell the first time this tab is reached
                StartCodePty();
            }
        }

        void RunCode(string code)
        {
            if (string.IsNullOrEmpty(code)) return;
            ShowCodeTerminal(true);
            if (_codePty == null) StartCodePty();
            // Every line ending becomes a lone CR, which is what Enter sends to a terminal.
            // Example: "ls\r\npwd" becomes "ls\rpwd", and the next step appends "\r" so the last
            // line also runs.
            string normalized = code.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r");
            if (!normalized.EndsWith("\r")) normalized += "\r";
            _codePty?.Write(normalized);
        }

        /// <summary>
        /// Builds a session tab around its own WebView2 and TermInfo. Saved per-session settings
        /// for resumeId can replace the name. When claudeOverride is set, they fill an empty
        /// termType or model and force the skip-permissions choice from the saved value.
        /// </summary>
        void AddTerminalTab(string name, string resumeId = "", string workDir = "", string termType = "", string model = "", bool skipPermsSet = false, bool skipPerms = false, SessSet pending = null)
        {
            if (string.IsNullOrWhiteSpace(name)) name = "Session";
            // Reflect the saved per-session settings rename into the tab name
            if (!string.IsNullOrEmpty(resumeId) && _sessSettings.TryGetValue(resumeId, out var savedSet) && !string.IsNullOrWhiteSpace(savedSet.name)) name = savedSet.name;
            var view = new WebView2CompositionControl { CreationProperties = MakeWebViewProps() };
            var info = new TermInfo { View = view, Name = name, ResumeId = resumeId, WorkDir = workDir ?? "", TermType = termType ?? "", Model = model ?? "", SkipPermsSet = skipPermsSet, SkipPerms = skipPerms, PendingOverride = pending };
            // Example: with a saved override model "m1", a call with model "" gets "m1", while a
            // call with model "m2" keeps "m2". SkipPerms is always taken from the saved settings
            // here.
            if (!string.IsNullOrEmpty(resumeId) && _sessSettings.TryGetValue(resumeId, out var s2) && s2.claudeOverride)
            { if (string.IsNullOrEmpty(info.TermType)) info.TermType = s2.termType; if (string.IsNullOrEmpty(info.Model)) info.Model = s2.model; info.SkipPermsSet = true; info.SkipPerms = s2.skipPerms; }
            var tab = new TabItem { Content = view, Tag = info };
            // The header callbacks read info when invoked, so they see a SessionId or mute state
            // assigned after the tab was created.
            tab.Header = MakeTerminalHeader(name, () => info.SessionId, () => info.Muted, v => info.Muted = v,
                () => CloseTerminalTab(tab, info),
                out var badge,
                () => { _bottomTabs.SelectedItem = tab; OpenSessionSettings(info.View, info.SessionId, false, info, GearLeftOffset(info.GearBlock), false, ""); },
                nb => info.NameBlock = nb,
                gb => info.GearBlock = gb);
            info.Badge = badge;
            _bottomTabs.Items.Add(tab);
            _extraTerms.Add(info);
            // A resumed tab knows its session id now and is persisted at once. A fresh tab waits
            // in _pendingInstances, in creation order, until its id is assigned.
            if (!string.IsNullOrEmpty(resumeId))
            {
                info.SessionId = resumeId;
                ApplyPersistedMute(info);
                // resumed tab: record in the speak ledger (fresh tabs are added when their session id lands)
                AddSpeakLedger(resumeId, name, info.WorkDir);
                SaveOpenSessions();
            }
            else _pendingInstances.Enqueue(info);
            _bottomTabs.SelectedItem = tab;
            // This call is not awaited. Its exceptions are caught inside, and the PTY starts later
            // from the page's first resize.
            InitExtraTerminalAsync(info);
            UpdateEmptyState();
        }

        async Task InitExtraTerminalAsync(TermInfo info)
        {
            try
            {
                await info.View.EnsureCoreWebView2Async();
                // The lambda captures info, so each page's messages are routed to its own
                // TermInfo.
                info.View.CoreWebView2.WebMessageReceived += (_, e) => OnExtraTermMessage(info, e);
                var termHtml = Path.Combine(BaseDir, "web", "term.html");
                info.View.CoreWebView2.Navigate(new Uri(termHtml).AbsoluteUri + CacheBust(termHtml));
                // PTY starts when the webview reports its real dimensions
            }
            catch { }
        }

        /// <summary>
        /// Mirrors OnTermMessage but acts on one extra tab's TermInfo. Typed input here does not
        /// update _lastActivityUtc.
        /// </summary>
        void OnExtraTermMessage(TermInfo info, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string s = e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(s)) return;
                using var doc = System.Text.Json.JsonDocument.Parse(s);
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var te)) return;
                if (HandleSessionDrawerMsg(te.GetString(), root)) return;
                switch (te.GetString())
                {
                    case "in":
                        string data = root.TryGetProperty("data", out var de) ? de.GetString() : null;
                        if (data != null) { info.Pty?.Write(data); }
                        break;
                    case "xtermfocus":
                        // This focus flag is a single field shared by all terminals, so the last
                        // reporting view sets it.
                        _termXtermFocused = root.TryGetProperty("focused", out var fe) && fe.GetBoolean();
                        break;
                    case "resize":
                        info.Cols = (short)(root.TryGetProperty("cols", out var ce) ? ce.GetInt32() : 80);
                        info.Rows = (short)(root.TryGetProperty("rows", out var re) ? re.GetInt32() : 25);
                        // Before a PTY exists, the first resize starts either the update PTY or
                        // the claude PTY, depending on IsUpdate, on the UI thread.
                        if (info.Pty == null)
                            RunOnUi(() => { if (info.IsUpdate) StartUpdatePty(info); else StartExtraPty(info); });
                        else
                            info.Pty.Resize(info.Cols, info.Rows);
                        break;
                    case "ready":
                        RunOnUi(() => ApplySessionStyle(info.View, info.SessionId)); // ready = xterm fully initialized: reapply font/theme/caret
                        RunOnUi(() => PushCmdMenu(info.View, info.Menu, info.WorkDir));
                        break;
                    // ---- session drawer actions ----
                    case "sessClaude": HandleSessClaude(root, info.SessionId, false, info); break;
                    case "sessListen": HandleSessListen(root, info.SessionId); break;
                    case "sessRestart": HandleSessRestart(false, info); break;
                    case "sessLogin": HandleSessLogin(false, info); break;
                    case "sessRename": HandleSessRename(root, false, info); break;
                    case "pickFolder": RunOnUi(() => PickFolderForView(info.View, info.WorkDir)); break;
                    case "newSession": HandleNewSession(root); break;
                    case "runCmd":
                        string cpxcmd = root.TryGetProperty("cmd", out var cpe) ? cpe.GetString() : null;
                        if (!string.IsNullOrWhiteSpace(cpxcmd)) RunOnUi(() => RunMenuCmd(info.Pty, cpxcmd));
                        break;
                    case "cmdToggle":
                        string xtk = root.TryGetProperty("key", out var xke) ? xke.GetString() : null;
                        bool xton = root.TryGetProperty("on", out var xoe) && xoe.GetBoolean();
                        if (!string.IsNullOrWhiteSpace(xtk)) RunOnUi(() => MenuToggle(xtk, xton, false, info, info.View, info.WorkDir));
                        break;
                    case "cmdReorder":
                        var xorder = ReadStringArray(root, "order");
                        if (xorder.Count > 0) RunOnUi(() => MenuReorder(xorder, false, info, info.View, info.WorkDir));
                        break;
                    case "cmdApplyAll":
                        bool xaon = root.TryGetProperty("on", out var xae) && xae.GetBoolean();
                        RunOnUi(() => MenuApplyAll(xaon));
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Starts the claude CLI for a tab. It returns early while a PTY exists or before any
        /// resize has set Cols, so the first real resize decides the starting size.
        /// </summary>
        void StartExtraPty(TermInfo info)
        {
            if (info.Pty != null) return;
            if (info.Cols <= 0) return;
            try
            {
                string args = "";
                // A resume id or model that fails IsSafeCliArg is left out silently, so claude
                // starts without that option.
                if (!string.IsNullOrEmpty(info.ResumeId) && IsSafeCliArg(info.ResumeId)) args += $" --resume {info.ResumeId}";
                // The tab's own choice wins when SkipPermsSet is true. Example: SkipPermsSet true
                // with SkipPerms false leaves the flag off even if _cfgSkipPerms is true.
                if (info.SkipPermsSet ? info.SkipPerms : _cfgSkipPerms) args += " --dangerously-skip-permissions";
                if (!string.IsNullOrEmpty(info.Model) && IsSafeCliArg(info.Model)) args += $" --model {info.Model}";
                if (!string.IsNullOrEmpty(_claudeSettingsPath)) args += $" --settings {_claudeSettingsPath}";
                string cmd = $"claude{args}";
                // Any term type other than "powershell", including an empty global setting, runs
                // through cmd.exe /k, which keeps the console open after claude exits.
                string ttype = !string.IsNullOrEmpty(info.TermType) ? info.TermType : _cfgTermType;
                // Use -NoExit (not -NoLogo) so the PowerShell session stays open if
                // the claude command fails, instead of the console instantly closing.
                string exe = ttype == "powershell"
                    ? $"powershell.exe -NoExit -Command \"{cmd}\""
                    : $"cmd.exe /k \"{cmd}\"";
                // Per-instance working directory, falling back to the global one.
                string instCwd = (!string.IsNullOrWhiteSpace(info.WorkDir) && Directory.Exists(info.WorkDir)) ? info.WorkDir : ResolveCwd();
                info.Pty = new ConPtySession();
                info.Pty.Output += bytes => WriteToView(info.View, bytes);
                info.Pty.Start(exe, instCwd, info.Cols, info.Rows);
                // ResumeActionDone limits the resume action to one scheduling per TermInfo.
                if (!string.IsNullOrEmpty(info.ResumeId) && !info.ResumeActionDone)
                {
                    info.ResumeActionDone = true;
                    string opt = EffectiveResume(info.SessionId); LogDiag($"RESUME sched extra sid={info.SessionId} opt={opt}");
                    // Locals are captured so the delayed callback acts on this PTY, view and
                    // session id, even if the info fields change before it runs.
                    var ptyRef = info.Pty; var viewRef = info.View; var sidRef = info.SessionId;
                    RunWhenTerminalSettled(ptyRef, () => EnqueueResume(ptyRef, viewRef, opt, sidRef), 800, 15000);
                }
            }
            catch (Exception ex)
            {
                // Errors are printed into the tab's terminal.
                WriteToView(info.View, Encoding.UTF8.GetBytes($"\r\n[ClaudeSpeak] {ex.Message}\r\n"));
            }
        }

        // Only plain identifier-like values are pasted into the shell command line.
        static bool IsSafeCliArg(string value)
        {
            // Allows only letters, digits and - _ . : [ ]. Example: "abc-123" passes, while "a b"
            // fails on the space and an empty value fails outright.
            if (string.IsNullOrEmpty(value)) return false;
            foreach (char c in value)
                if (!(char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' || c == ':' || c == '[' || c == ']')) return false;
            return true;
        }

        void WriteToView(WebView2CompositionControl view, byte[] bytes)
        {
            string b64 = Convert.ToBase64String(bytes);
            // Unlike the Code terminal path, this calls window.termWrite without first checking
            // that it is defined.
            PostToUi(() => { if (view.CoreWebView2 != null) view.CoreWebView2.ExecuteScriptAsync($"window.termWrite(\"{b64}\")"); });
        }

        /// <summary>
        /// Order matters: the PTY is disposed before the view that shows its output, and history
        /// and open sessions are saved only after the tab is gone, so the closed tab is not
        /// persisted.
        /// </summary>
        void CloseTerminalTab(TabItem tab, TermInfo info)
        {
            try { info.Pty?.Dispose(); } catch { }
            _extraTerms.Remove(info);
            // a new-instance tab can be closed before its pane was ever laid out
            if (_pendingInstances.Contains(info))
            {
                // Queue has no Remove, so the queue is rebuilt without this tab while the others
                // keep their order.
                var keep = new Queue<TermInfo>();
                while (_pendingInstances.Count > 0) { var p = _pendingInstances.Dequeue(); if (p != info) keep.Enqueue(p); }
                while (keep.Count > 0) _pendingInstances.Enqueue(keep.Dequeue());
            }
            _bottomTabs.Items.Remove(tab);
            try { info.View.Dispose(); } catch { }
            PushHistory(); SaveOpenSessions();
            UpdateEmptyState();
        }

        // x offset of a tab relative to the tab bar's left edge
        double TabLeftOffset(TabItem tab)
        {
            // TransformToVisual throws when the tab shares no visual tree with the tab bar, and
            // any failure yields 0.
            try { return tab == null ? 0 : tab.TransformToVisual(_bottomTabs).Transform(new Point(0, 0)).X; } catch { return 0; }
        }

        // Same mapping for a tab's gear element.
        double GearLeftOffset(FrameworkElement gear)
        {
            try { return gear == null ? 0 : gear.TransformToVisual(_bottomTabs).Transform(new Point(0, 0)).X; } catch { return 0; }
        }

        /// <summary>
        /// The main Claude tab is identified by the Tag string "claude". Session tabs carry a
        /// TermInfo and file tabs a "file:" string.
        /// </summary>
        TabItem FindClaudeTab()
        {
            foreach (var it in _bottomTabs.Items)
                if (it is TabItem t && t.Tag is string s && s == "claude") return t;
            return null;
        }

        /// <summary>
        /// Disposes the main PTY and records _mainTabClosed. If removing the tab left nothing
        /// selected, the first remaining tab is selected.
        /// </summary>
        void CloseMainTab()
        {
            TabItem t = null;
            foreach (var it in _bottomTabs.Items)
                if (it is TabItem ti && ti.Tag is string s && s == "claude") { t = ti; break; }
            if (t == null) return;
            try { _pty?.Dispose(); } catch { }
            _pty = null;
            _mainTabClosed = true;
            _bottomTabs.Items.Remove(t);
            // Nothing is selected when the removed tab was the last one, and then Count is 0.
            if (_bottomTabs.SelectedItem == null && _bottomTabs.Items.Count > 0) _bottomTabs.SelectedIndex = 0;
            PushHistory();
            UpdateEmptyState();
        }

        async Task AddFileTabAsync(string path)
        {
            try
            {
                foreach (var it in _bottomTabs.Items)
                    if (it is TabItem t && t.Tag as string == "file:" + path) { _bottomTabs.SelectedItem = t; return; }
                var view = new WebView2CompositionControl { CreationProperties = MakeWebViewProps() };
                var tab = new TabItem { Content = view, Tag = "file:" + path };
                tab.Header = MakeTabHeader(Path.GetFileName(path), () => { _bottomTabs.Items.Remove(tab); try { view.Dispose(); } catch { } });
                _bottomTabs.Items.Add(tab);
                _bottomTabs.SelectedItem = tab;
                await view.EnsureCoreWebView2Async();
                view.CoreWebView2.WebMessageReceived += (_, e) => OnFileTabMessage(path, e);
                // Hand the loader the file content once the page has loaded
                EventHandler<CoreWebView2NavigationCompletedEventArgs> once = null;
                once = (_, e) =>
                {
                    view.CoreWebView2.NavigationCompleted -= once;
                    try
                    {
                        string text = File.ReadAllText(path);
                        // The serialized JSON is a valid JavaScript object literal, so it is
                        // passed straight as the argument. A read failure leaves the editor empty.
                        string json = JsonSerializer.Serialize(new { path, content = text, lang = LangFromExt(path) });
                        view.CoreWebView2.ExecuteScriptAsync($"window.csLoadFile && window.csLoadFile({json})");
                    }
                    catch { }
                };
                // The handler is attached before Navigate, so the completion event cannot be
                // missed.
                view.CoreWebView2.NavigationCompleted += once;
                var html = Path.Combine(BaseDir, "web", "monaco.html");
                view.CoreWebView2.Navigate(new Uri(html).AbsoluteUri + CacheBust(html));
            }
            catch { }
        }

        // The first tab is one of two hosts for the SAME single terminal: the
        // classic control (in XAML) when a session Claude exists, else an empty
        // tab that runs the same web UI with the session drawer open.
        WebView2CompositionControl ActiveTermView()
        {
            // A selected session tab wins. Otherwise the empty-state view is used when no session
            // tabs exist and it is ready, and termWeb is the final fallback.
            var ti = ((_bottomTabs?.SelectedItem as TabItem)?.Tag) as TermInfo;
            if (ti != null) return ti.View;
            if (!HasSessionTabs() && _emptyReady) return _emptyView; // session empty-state has its own terminal view
            return termWeb;
        }

    }
}
