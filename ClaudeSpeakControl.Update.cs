using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ClaudeSpeak
{
    public partial class ClaudeSpeakControl : UserControl
    {

        // ---------- routing ----------
        Action<string> ActiveTermWrite()
        {
            var sel = _bottomTabs?.SelectedItem as TabItem;
            var tag = sel?.Tag;
            // Each resolved branch records its writer so a later call on an unclassifiable tab
            // reuses it.
            if (tag is TermInfo ti) { _lastActiveWrite = s => ti.Pty?.Write(s); return _lastActiveWrite; }
            // Only route to the main pane when its tab is actually selected. The empty
            // "no session" pane is a separate control but merely hides the tab, so falling
            // through to _pty here would pull the main pane out from behind it.
            if (sel?.Tag as string == "claude") { _lastActiveWrite = s => _pty?.Write(s); return _lastActiveWrite; }
            // unclassifiable / hidden tab: keep the terminal that last had focus rather than
            // snapping back to main (which is what pulled the empty pane from behind a session)
            return _lastActiveWrite ?? (s => _pty?.Write(s));
        }

        // ---------- pty ----------
        void MaybeStartPty()
        {
            // Needs known columns and no running PTY.
            if (_pty != null || _termCols <= 0) return;
            if (_cfgReceived) { StartPty(_termCols, _termRows); return; }   // config already applied
            // Only one fallback timer is armed; later resizes before it fires do nothing.
            if (_startFallbackScheduled) return;
            _startFallbackScheduled = true;
            // wait briefly for the config to arrive so skip-perms / auto-load / term type are honored
            var t0 = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            // After 800 ms the PTY starts with whatever config is present. The check repeats
            // because StartPty may have run meanwhile.
            t0.Tick += (s, e) => { t0.Stop(); if (_pty == null && _termCols > 0) StartPty(_termCols, _termRows); };
            t0.Start();
        }

        // All assistant messages in the transcript, oldest-first, as (text, ms) pairs -- used to
        // backfill the transcript pane when a session is opened, so the initial display matches
        // the speaker instead of being empty until the next message.
        static List<(string text, long ms)> AllAssistantMessages(string sid, int max = 60)
        {
            var list = new List<(string, long)>();
            try
            {
                var transcript = ResolveTranscript("", sid);
                if (string.IsNullOrEmpty(transcript) || !File.Exists(transcript)) return list;
                // lineIdx is 1-based. It is the sort value when a line has no parseable timestamp.
                long lineIdx = 0;
                foreach (var line in File.ReadLines(transcript))
                {
                    lineIdx++;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        var root = doc.RootElement;
                        // Only lines whose message.role is "assistant" with an array content
                        // count. Their non-blank text blocks are joined with "\n".
                        if (!root.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object) continue;
                        if (!msg.TryGetProperty("role", out var rl) || rl.GetString() != "assistant") continue;
                        if (!msg.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array) continue;
                        var parts = new List<string>();
                        foreach (var el in content.EnumerateArray())
                            if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("type", out var ty) && ty.GetString() == "text"
                                && el.TryGetProperty("text", out var tx)) { var v = tx.GetString() ?? ""; if (!string.IsNullOrWhiteSpace(v)) parts.Add(v); }
                        if (parts.Count == 0) continue;
                        long ms = lineIdx;
                        if (root.TryGetProperty("timestamp", out var ts) && ts.ValueKind == JsonValueKind.String
                            && DateTimeOffset.TryParse(ts.GetString(), out var dt)) ms = dt.ToUnixTimeMilliseconds();
                        list.Add((string.Join("\n", parts), ms));
                    }
                    catch { }
                }
            }
            catch { }
            // e.g. with 75 messages and max 60, indices 15..74 are kept.
            if (list.Count > max) list = list.GetRange(list.Count - max, max);   // keep the most recent N
            return list;
        }

        // Host font size (px) passed in; null = inherit.
        public int? HostFontPx { get; set; }
        // Other host capabilities (e.g. opening a file in the IDE editor instead of VS Code).
        public bool IsVisualStudioHost { get; set; }

        /// <summary>Builds this host's own SCOPED copy of the stop hook -- its state/flag live
        /// under a per-host directory -- plus its --settings file wiring the Stop, PostToolUse
        /// and PreToolUse (AskUserQuestion) hook events to it.</summary>
        void EnsureScopedHook()
        {
            try
            {
                // The per-host folder keeps hosts from sharing hook state or the flag file.
                var hookDir = System.IO.Path.Combine(@"C:\ProgramData\ClaudeSpeak", HostKey());
                System.IO.Directory.CreateDirectory(hookDir);
                _hookStateDir = hookDir;
                _flagFilePath = System.IO.Path.Combine(hookDir, "play_intermediate.flag");
                WriteFlagFile();
                // The paths land in single-quoted PowerShell strings, so each ' is doubled; e.g.
                // a'b becomes a''b.
                var script = HookScript
                    .Replace("__QUEUEDIR__", _queueDir.Replace("'", "''"))
                    .Replace("__STATEDIR__", hookDir.Replace("'", "''"))
                    .Replace("__FLAGFILE__", _flagFilePath.Replace("'", "''"));
                var scriptPath = System.IO.Path.Combine(hookDir, "speak-hook.ps1");
                // UTF8Encoding(false) writes no BOM.
                System.IO.File.WriteAllText(scriptPath, script, new UTF8Encoding(false));
                // The script path is quoted since it may contain spaces.
                var psPrefix = "powershell -NoProfile -ExecutionPolicy Bypass -File \"" + scriptPath + "\"";
                var finalCmd = psPrefix + " -Kind final";
                var postCmd  = psPrefix + " -Kind post";
                var askCmd   = psPrefix + " -Kind ask";
                var settings = System.Text.Json.JsonSerializer.Serialize(new
                {
                    hooks = new
                    {
                        Stop              = new object[] { new { hooks = new object[] { new { type = "command", command = finalCmd } } } },
                        PostToolUse       = new object[] { new { hooks = new object[] { new { type = "command", command = postCmd  } } } },
                        PreToolUse        = new object[] { new {
                            // PreToolUse fires only for AskUserQuestion. Stop and PostToolUse have
                            // no matcher.
                            matcher = "AskUserQuestion",
                            hooks   = new object[] { new { type = "command", command = askCmd } }
                        } },
                    }
                }, new JsonSerializerOptions { WriteIndented = true });
                var settingsPath = System.IO.Path.Combine(hookDir, "claude-settings.json");
                System.IO.File.WriteAllText(settingsPath, settings, new UTF8Encoding(false));
                // Set only after both files are written. Any failure clears it, so StartExtraPty
                // leaves --settings off.
                _claudeSettingsPath = settingsPath;
            }
            catch { _claudeSettingsPath = null; }
        }

        // Re-write the flag file with the current opt-in flags (digit0=PlayIntermediate,
        // digit1=DisplayCode, digit2=DisplayFiles).
        void WriteFlagFile()
        {
            try
            {
                // e.g. PlayIntermediate on with the other two off writes "100". Nothing is written
                // until EnsureScopedHook sets the path.
                if (_flagFilePath != null)
                    System.IO.File.WriteAllText(_flagFilePath,
                        (_cfgPlayIntermediate ? "1" : "0") + (_cfgDisplayCode ? "1" : "0") + (_cfgDisplayFiles ? "1" : "0"),
                        new UTF8Encoding(false));
            }
            catch { }
        }

        // Extra-tab equivalent of RelaunchMain: same idea, scoped to one terminal tab and
        // its own ResumeId.
        void RelaunchExtra(TermInfo info)
        {
            // Needs a session id; the new PTY resumes that session.
            if (info == null || string.IsNullOrEmpty(info.SessionId)) return;
            try { info.Pty?.Dispose(); } catch { }
            info.Pty = null;
            // ResumeActionDone stays set, so StartExtraPty passes --resume without queuing the
            // resume action again.
            info.ResumeId = info.SessionId;
            info.View.CoreWebView2?.ExecuteScriptAsync("window.termReset && window.termReset()");
            StartExtraPty(info);
        }

        // ── Claude Code update tab ───────────────────────────────────────────
        // Every session tab is closed before updating; a single Update tab runs the update and the
        // closed sessions are reopened when it finishes. A failure offers a Retry instead.
        /// <summary>Arms then performs a Claude Code update. Distinguishes the install type (native vs
        /// npm vs winget, via `where claude`) and handles a MIX of them -- for the mixed case it can
        /// migrate everything to one native install.</summary>
        void BeginClaudeUpdateUI()
        {
            // Only one update at a time. A repeat request just selects the existing Update tab.
            if (_updateTab != null) { _bottomTabs.SelectedItem = FindUpdateTabItem(); return; }
            var install = DetectClaudeInstall();
            var method = install.kind; var hits = install.found;
            string shellCmd;
            if (method == "native" || method == "unknown")
            {
                if (System.Windows.MessageBox.Show("Updating Claude Code will close all open sessions. They will reopen automatically when the update finishes.\r\n\r\nContinue?",
                        "Update Claude Code", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes) return;
                // native = already auto-updating (plain claude update); unknown = no install detected on PATH
                shellCmd = WrapCmdUpdate("claude update");
            }
            else if (method == "conflict")
            {
                var list = string.Join("\r\n   ", hits);
                if (System.Windows.MessageBox.Show("More than one Claude Code install is on this machine:\r\n\r\n   " + list +
                        "\r\n\r\nMultiple installs let the package-manager copy win PATH, which keeps the \"update available\" banner stuck. Resolve to a single auto-updating native install (the others are removed)?" +
                        "\r\n\r\nAll open sessions will close and reopen when this finishes.",
                        "Resolve Claude Code install", MessageBoxButton.YesNo, MessageBoxImage.Exclamation) != MessageBoxResult.Yes) return;
                shellCmd = PsCommand(BuildNativeMigration());
            }
            else
            {
                var label = method == "winget" ? "WinGet" : "npm";
                var pmInner = method == "winget"
                    ? "winget upgrade --id Anthropic.ClaudeCode --silent --accept-source-agreements --accept-package-agreements"
                    : "npm install -g @anthropic-ai/claude-code@latest";
                var ans = System.Windows.MessageBox.Show("Claude Code is installed via " + label + ", which does not auto-update and can lag behind Claude's own release channel -- that is why the \"update available\" banner keeps showing." +
                    "\r\n\r\nAll open sessions will close and reopen when this finishes." +
                    "\r\n\r\nYes  =  Switch to the auto-updating native install (recommended; removes the " + label + " copy, keeps your settings)." +
                    "\r\nNo  =  Update via " + label + " anyway." +
                    "\r\nCancel  =  Do nothing.",
                    "Update Claude Code", MessageBoxButton.YesNoCancel, MessageBoxImage.Exclamation);
                if (ans == MessageBoxResult.Cancel) return;
                shellCmd = ans == MessageBoxResult.Yes ? PsCommand(BuildNativeMigration()) : WrapCmdUpdate(pmInner);
            }
            // Declining any dialog returns before this point, so no tab has been closed yet.
            _updatePtyCommand = shellCmd;   // captured so Retry re-runs the SAME persistent shell
            _updateReopen.Clear();          // re-opened in CompleteUpdate once the update finishes
            // Main is reopened only when its tab is open with a session. Extra tabs without a
            // session id are not reopened.
            if (!_mainTabClosed && !string.IsNullOrEmpty(_sessionId))
                _updateReopen.Add((StripClaudePrefix(_mainTermName), _sessionId));
            foreach (var t in _extraTerms)
                if (!string.IsNullOrEmpty(t.SessionId)) _updateReopen.Add((t.Name, t.SessionId));
            // Sessions are collected before closing, because CloseTerminalTab removes entries from
            // _extraTerms.
            CloseAllExtraTerms();
            CloseMainTab();
            StartUpdateTab();
        }

        // cmd /k wrapper: after the inner command finishes, echo its exit code on a marker
        // line that OnUpdatePtyOutput() looks for.
        static string WrapCmdUpdate(string inner) =>
            "cmd.exe /v:on /k \"" + inner + " & echo __CSPK_UPD_EXIT__:!errorlevel!\"";

        // powershell.exe -NoExit wrapper for the native first-install/migration path (needs PowerShell
        // for install.ps1). The migration script prints the same exit marker as WrapCmdUpdate.
        static string PsCommand(string script) =>
            "powershell.exe -NoProfile -ExecutionPolicy Bypass -NoExit -Command \"" + script + "\"";

        // Native first-install / migration script. Installs the native (auto-updating) build FIRST
        // (~/.local/bin/claude.exe), then removes the WinGet and npm copies -- which otherwise sit
        // ahead of it and make `claude update` report "managed by a package manager".
        // If the native install fails, the old copy is left in place.
        static string BuildNativeMigration() =>
            "$ErrorActionPreference='Continue'; " +
            "$n=Join-Path $env:USERPROFILE '.local\\bin\\claude.exe'; " +
            "Write-Host 'Installing the native (auto-updating) Claude Code...'; " +
            "try { irm https://claude.ai/install.ps1 | iex } catch { Write-Host ('Native install failed: ' + $_.Exception.Message) }; " +
            "if (Test-Path $n) { " +
            "Write-Host 'Removing the old package-manager copy so it stops winning PATH...'; " +
            "if (Get-Command winget -ErrorAction SilentlyContinue) { try { winget uninstall --id Anthropic.ClaudeCode --silent --accept-source-agreements 2>$null | Out-Null } catch {} }; " +
            "if (Get-Command npm -ErrorAction SilentlyContinue) { try { npm uninstall -g @anthropic-ai/claude-code 2>$null | Out-Null } catch {} }; " +
            "$env:PATH=[Environment]::GetEnvironmentVariable('PATH','User')+';'+[Environment]::GetEnvironmentVariable('PATH','Machine'); " +
            "$src=(Get-Command claude -ErrorAction SilentlyContinue).Source; Write-Host ('Done. claude now resolves to: ' + $src); $c=0 " +
            "} else { Write-Host 'The native install did not complete; your existing install is unchanged.'; $c=1 }; " +
            "Write-Host ('__CSPK_UPD_EXIT__:' + $c)";

        TabItem FindUpdateTabItem()
        {
            foreach (var o in _bottomTabs.Items)
            {
                // The Update tab is found by TermInfo.IsUpdate, not by a tag string.
                if (o is TabItem ti && ti.Tag is TermInfo info && info.IsUpdate) return ti;
            }
            return null;
        }

        // Open an updater as its own bottom tab.
        void StartUpdateTab()
        {
            var web = new WebView2CompositionControl { CreationProperties = MakeWebViewProps() };
            var info = new TermInfo { View = web, Name = "Claude Update", IsUpdate = true };
            _updateTab = info;
            var item = new TabItem { Content = web, Tag = info };
            item.Header = MakeTabHeader("Claude Update", null);
            _bottomTabs.Items.Add(item);
            _bottomTabs.SelectedItem = item;
            UpdateEmptyState();
            // It loads the same terminal page, and its first resize calls StartUpdatePty because
            // IsUpdate is set.
            InitExtraTerminalAsync(info);
        }

        // success path, retry-declined, or tab X: dispose the updater pty, remove the tab,
        // then reopen every session that was open before the update started.
        void CompleteUpdate()
        {
            var info = _updateTab;
            // Cleared first, so a repeat call finds no update tab to clean up.
            _updateTab = null;
            if (info != null)
            {
                try { info.Pty?.Dispose(); } catch { }
                var item = FindUpdateTabItem();
                if (item != null) _bottomTabs.Items.Remove(item);
                try { info.View.Dispose(); } catch { }
            }
            // Copied and cleared before reopening, so a second call can't reopen the same
            // sessions.
            var reopen = new List<(string, string)>(_updateReopen);
            _updateReopen.Clear();
            foreach (var (name, sid) in reopen)
                AddTerminalTab(name, sid, "", "", "", false, false);
            UpdateEmptyState();
        }

        // Keep only the most recent meaningful console lines (winget/npm progress output uses
        // spinners and \r overwrites), so the result message shows the real error rather
        // than spinner frames.
        static string CleanUpdateOutput(string raw)
        {
            var t = raw ?? "";
            // strip ANSI/xterm escape sequences first (OSC title strings \x1b]...\x07|\x1b\, CSI
            // colors \x1b[...), so terminal control codes don't leak through as gibberish.
            var esc = Esc.ToString(); var bel = ((char)0x07).ToString();
            t = System.Text.RegularExpressions.Regex.Replace(t, esc + @"\][^" + bel + esc + @"]*(" + bel + "|" + esc + @"\\)", "");
            t = System.Text.RegularExpressions.Regex.Replace(t, esc + @"\[[0-9;?]*[ -/]*[@-~]", "");
            // Any ESC or BEL the two patterns left behind is removed, along with CRs.
            t = t.Replace(esc, "").Replace(bel, "").Replace("\r", "");
            var keep = new List<string>();
            foreach (var ln in t.Split('\n'))
            {
                var s = ln.Trim();
                // e.g. "C:\tools\x.exe failed" becomes "x.exe failed".
                var bs = s.LastIndexOf('\\');   // drop path prefixes winget/npm print, e.g. "C:\...\x.exe"
                if (bs >= 0) s = s.Substring(bs + 1).Trim();
                // Lines without three letters in a row, such as spinners and percentages, are
                // dropped.
                if (System.Text.RegularExpressions.Regex.IsMatch(s, "[A-Za-z]{3,}")) keep.Add(s);
            }
            if (keep.Count == 0) return "";
            // Returns the last two kept lines, or "" when none remain.
            var take = Math.Min(2, keep.Count);
            return string.Join("\r\n", keep.GetRange(keep.Count - take, take));
        }

        // close every non-main, non-updater terminal tab (used before an in-place update).
        void CloseAllExtraTerms()
        {
            var toClose = new List<TabItem>();
            foreach (var o in _bottomTabs.Items)
            {
                // The main tab is tagged with a string, so only session TermInfo tabs match. The
                // updater is excluded by IsUpdate.
                if (o is TabItem ti && ti.Tag is TermInfo info && !info.IsUpdate) toClose.Add(ti);
            }
            // Closed from a copied list, since CloseTerminalTab removes items from
            // _bottomTabs.Items.
            foreach (var ti in toClose) CloseTerminalTab(ti, (TermInfo)ti.Tag);
        }

        void StartPty(short cols, short rows)
        {
            try
            {
                // Use the project dir (from host config); else fall back to a safe user dir.
                var wd = _cfgWorkDir;
                // The same fallback order as ResolveCwd.
                if (string.IsNullOrWhiteSpace(wd) || !Directory.Exists(wd))
                {
                    wd = Environment.GetEnvironmentVariable("CLAUDE_SPEAK_CWD");
                    if (string.IsNullOrWhiteSpace(wd) || !Directory.Exists(wd))
                    {
                        wd = Directory.Exists(@"C:\Projects\BelmeTra")
                            ? @"C:\Projects\BelmeTra" : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    }
                }
                var cmdline = BuildClaudeCommand();
                _nativeUpdateAttempted = false;   // fresh session: allow one native-update retry if needed
                _pty = new ConPtySession();
                _pty.Output += OnPtyOutput;
                _pty.Start(cmdline, wd, cols, rows);
                EnsureIdleTimer();
                // The resume action runs at most once; _mainResumeActionDone blocks it on later
                // starts.
                if (_cfgAutoLoad && !_mainResumeActionDone)
                {
                    _mainResumeActionDone = true;
                    var opt = EffectiveResume(_sessionId);
                    LogDiag("RESUME sched main sid=" + _sessionId + " opt=" + opt);
                    // Captured copies pin this PTY and session for the delayed resume.
                    var ptyRef = _pty; var sidRef = _sessionId;
                    RunWhenTerminalSettled(ptyRef, () => EnqueueResume(ptyRef, termWeb, opt, sidRef), 800, 15000);
                }
            }
            catch (Exception ex)
            {
                var msg = "\r\n[ClaudeSpeak] Could not start terminal: " + ex.Message + "\r\n";
                WriteToTermAsync(Encoding.UTF8.GetBytes(msg));
            }
        }

        async Task WriteToTermAsync(byte[] bytes)
        {
            // Output that arrives before termWeb has a CoreWebView2 is dropped.
            if (termWeb.CoreWebView2 == null) return;
            var b64 = Convert.ToBase64String(bytes);
            await termWeb.CoreWebView2.ExecuteScriptAsync("window.termWrite(\"" + b64 + "\")");
        }

        void OnPtyOutput(byte[] bytes)
        {
            _lastActivityUtc = DateTime.UtcNow;
            // Watch for the "update available" notice.
            try {
                string s = Encoding.UTF8.GetString(bytes);
                // The flag only goes from false to true here; the match ignores case.
                if (!_updateAvailable && s.IndexOf("update available", StringComparison.OrdinalIgnoreCase) >= 0) _updateAvailable = true;
            } catch { }
            PostToUi(() => WriteToTermAsync(bytes));
        }

        void EnsureIdleTimer()
        {
            if (_idleTimer != null) return;
            // CheckAutoUpdate runs every 20 s. The timer is created once and is never stopped
            // here.
            _idleTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
            _idleTimer.Tick += (s, e) => CheckAutoUpdate();
            _idleTimer.Start();
        }
    }
}
