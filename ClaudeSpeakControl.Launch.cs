using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Brushes = System.Windows.Media.Brushes;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using ComboBox = System.Windows.Controls.ComboBox;
using CheckBox = System.Windows.Controls.CheckBox;
using DataFormats = System.Windows.DataFormats;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Orientation = System.Windows.Controls.Orientation;
using Color = System.Windows.Media.Color;
using Label = System.Windows.Controls.Label;
using TextBox = System.Windows.Controls.TextBox;
using TabItem = System.Windows.Controls.TabItem;
using ListBox = System.Windows.Controls.ListBox;
using Point = System.Windows.Point;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Forms;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using System.IO;
using System.Linq;

namespace ClaudeSpeak
{
    /// <summary>
    /// The ClaudeSpeak tool window body: a live Claude Code console (xterm.js via
    /// WebView2 hosting a ConPTY-backed claude.exe) with TTS of its replies.
    /// </summary>
    public partial class ClaudeSpeakControl : System.Windows.Controls.UserControl
    {
        // ── File tabs ──────────────────────────────────────────────────────────
        /// <summary>Saves the content an editable file tab posts back with a "save" message.</summary>
        private void OnFileTabMessage(string path, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Any malformed or non-JSON message is swallowed by the outer catch. A failed write is
            // reported separately, below.
            try
            {
                // An empty or whitespace-only message is ignored before parsing.
                var s = e.TryGetWebMessageAsString(); if (string.IsNullOrWhiteSpace(s)) return;
                using var doc = JsonDocument.Parse(s);
                var root = doc.RootElement;
                // Only a "save" message that carries a "content" property writes anything.
                // GetString throws when "type" is not a string, and the outer catch absorbs that.
                if (root.TryGetProperty("type", out var t) && t.GetString() == "save" &&
                    root.TryGetProperty("content", out var c))
                {
                    // A JSON null content writes nothing. An empty string still overwrites the
                    // file with an empty one.
                    var content = c.GetString();
                    // A write failure is shown to the user instead of being lost in the outer
                    // catch, and the tab stays open.
                    if (content != null) try { File.WriteAllText(path, content); } catch (Exception ex) { MessageBox.Show("Could not save " + path + ":\r\n\r\n" + ex.Message, "Save File", MessageBoxButton.OK, MessageBoxImage.Warning); }
                }
            }
            catch { }
        }

        /// <summary>Maps a file extension to an editor language mode for the file tab.</summary>
        private static string LangFromExt(string path)
        {
            // The extension is compared without its dot and in lower case, so "Foo.CS" gives "cs"
            // and then "csharp". A name with no extension gives "" and falls through to
            // "plaintext".
            switch (Path.GetExtension(path).TrimStart('.').ToLowerInvariant())
            {
                case "cs":   return "csharp";
                case "vb":   return "vb";
                case "js":   return "javascript";
                case "ts":   return "typescript";
                case "json": return "json";
                case "html": case "aspx": case "ascx": case "htm": return "html";
                case "css":  return "css";
                case "vsct": case "xml": case "config": case "csproj": case "vbproj": return "xml";
                case "psm1": case "ps1": return "powershell";
                case "py":   return "python";
                case "sql":  return "sql";
                case "md":   return "markdown";
                case "sh":   return "shell";
                default:     return "plaintext";
            }
        }

        /// <summary>
        /// This list must stay in step with ImageMime. An extension added here without a case there
        /// is served as application/octet-stream.
        /// </summary>
        private static bool IsImageFile(string path)
        {
            string e = Path.GetExtension(path).ToLowerInvariant();
            return e == ".png" || e == ".jpg" || e == ".jpeg" || e == ".gif" || e == ".bmp"
                || e == ".webp" || e == ".svg" || e == ".ico";
        }
        /// <summary>
        /// These keys keep the leading dot, unlike those in LangFromExt.
        /// </summary>
        private static string ImageMime(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".png":  return "image/png";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif":  return "image/gif";
                case ".bmp":  return "image/bmp";
                case ".webp": return "image/webp";
                case ".svg":  return "image/svg+xml";
                case ".ico":  return "image/x-icon";
                default:      return "application/octet-stream";
            }
        }

        /// <summary>
        /// A tab counts only when its Tag is the string "claude" or a TermInfo. Other tabs, such as
        /// file tabs, do not hide the empty view.
        /// </summary>
        private bool HasSessionTabs()
        {
            foreach (object o in _bottomTabs.Items)
                if (o is TabItem ti && ((ti.Tag as string == "claude") || (ti.Tag is TermInfo)))
                    return true;
            return false;
        }
        /// <summary>While any session/terminal tab exists the single empty host is
        /// collapsed, and it comes back when the last one closes.</summary>
        private void UpdateEmptyState() => RunOnUi(() =>
        {
            // The visibility change is marshalled to the UI thread, so this can be called from any
            // thread. Errors are dropped so a refresh never throws back to the caller.
            try { _emptyView.Visibility = HasSessionTabs() ? Visibility.Collapsed : Visibility.Visible; }
            catch { }
        });

        /// <summary>Loads the empty host with the terminal page; session data flows in
        /// through the normal EvalJs push.</summary>
        private async Task InitEmptyViewAsync()
        {
            try
            {
                // CoreWebView2 is null until this await completes, so the handler and navigation
                // must follow it.
                await _emptyView.EnsureCoreWebView2Async();
                // The handler is attached before Navigate so the page's first "ready" message
                // cannot be missed.
                _emptyView.CoreWebView2.WebMessageReceived += OnEmptyViewMessage;
                string html = Path.Combine(BaseDir, "web", "term.html");
                _emptyView.CoreWebView2.Navigate(new Uri(html).AbsoluteUri + CacheBust(html));
            }
            catch { }
        }
        // ---------- first-run empty state ----------
        private void OnEmptyViewMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var s = e.TryGetWebMessageAsString(); if (string.IsNullOrWhiteSpace(s)) return;
                using var doc = JsonDocument.Parse(s);
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var tj)) return;
                string type = tj.GetString();
                // showEmptyState is called only after the page reports "ready". The `&&` guard
                // makes it a no-op on a page without that function.
                if (type == "ready")
                {
                    _emptyReady = true;
                    RunOnUi(() => _emptyView.CoreWebView2?.ExecuteScriptAsync("window.showEmptyState && window.showEmptyState()"));
                    return;
                }
                // Session-drawer messages get first claim. Only types it declines reach the switch
                // below.
                if (HandleSessionDrawerMsg(type, root)) return;

                // Unknown message types are ignored.
                switch (type)
                {
                    case "newSession":
                        HandleNewSession(root); break;
                    case "pickFolder":
                        RunOnUi(() => PickFolderForView(_emptyView, _cfgWorkDir)); break;
                }
            }
            catch { }
        }

        // ── Session resume helpers ──────────────────────────────────────────────────
        /// <summary>Path of this terminal's hook state file, or "" when scoped mode is inactive.</summary>
        private string HookStatePath(string sid)
            => (!string.IsNullOrEmpty(_hookStateDir) && !string.IsNullOrEmpty(sid))
                ? Path.Combine(_hookStateDir, "intermediate." + sid + ".state") : "";

        /// <summary>The RAW text of the session's most recent assistant message in its
        /// transcript, or "" if there is none. Raw (not cleaned) so the hook's
        /// sanitiser normalises it the same way it would a live one.</summary>
        private static string LastAssistantRaw(string sid)
        {
            try
            {
                // The empty first argument means there is no hook-supplied transcript path, so
                // ResolveTranscript has to locate the file from the sid.
                string path = ResolveTranscript("", sid);     // no usable hook path on a resume -> find it
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "";
                string latest = "";
                // The transcript is read one JSON object per line. Each later assistant message
                // replaces `latest`, so the last one wins.
                foreach (string line in File.ReadLines(path))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // The catch is per line, so one malformed line is skipped without losing the
                    // lines around it.
                    try
                    {
                        using var doc = JsonDocument.Parse(line);
                        var root = doc.RootElement;
                        if (!root.TryGetProperty("message", out var msg) || msg.ValueKind != JsonValueKind.Object) continue;
                        if (!msg.TryGetProperty("role", out var role) || role.GetString() != "assistant") continue;
                        if (!msg.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array) continue;
                        var parts = new List<string>();
                        foreach (var block in content.EnumerateArray())
                        {
                            if (block.ValueKind == JsonValueKind.Object && block.TryGetProperty("type", out var bt)
                                && bt.GetString() == "text" && block.TryGetProperty("text", out var txt))
                            {
                                // Only non-blank "text" blocks are kept. Blocks of any other type
                                // are skipped.
                                string t = txt.GetString() ?? ""; if (!string.IsNullOrWhiteSpace(t)) parts.Add(t);
                            }
                        }
                        // An assistant message with no text blocks leaves the previous `latest` in
                        // place. Several blocks are joined with "\n", so ["Hi","Done"] gives
                        // "Hi\nDone".
                        if (parts.Count > 0) latest = string.Join("\n", parts);
                    }
                    catch { }
                }
                return latest;
            }
            catch { return ""; }
        }

        /// <summary>On a RESUME, seed the hook with the current last reply and its
        /// sanitised form so the first time it fires it never re-SPEAKS a reply from
        /// before this session, while a genuinely new reply still gets compared
        /// normally from there.</summary>
        private void SeedResumeState(string sid)
        {
            // With no sid, or no earlier reply, nothing is seeded, and the hook's first comparison
            // starts from nothing.
            if (string.IsNullOrEmpty(sid)) return;
            try
            {
                string raw = LastAssistantRaw(sid);
                if (string.IsNullOrEmpty(raw)) return;
                string path = HookStatePath(sid);
                if (!string.IsNullOrEmpty(path))
                {
                    Directory.CreateDirectory(_hookStateDir);
                    // Written as UTF-8 without a byte-order mark, so the file starts with the
                    // reply text itself.
                    File.WriteAllText(path, raw, new UTF8Encoding(false));     // the hook sanitises this itself
                }
                // This is set even when scoped mode is off and no state file was written.
                _lastSpokenNorm[sid] = NormSpoken(raw);                        // window Speak skip-check
            }
            catch { }
        }

        /// <summary>The session's effective --resume value: its own override when the
        /// drawer switch is on and RESUME is non-empty, else the global one, else "manual".</summary>
        private string EffectiveResume(string sid)
        {
            // The per-session value is used only while claudeOverride is on. An empty per-session
            // resume falls through to the global one.
            if (!string.IsNullOrEmpty(sid) && _sessSettings.TryGetValue(sid, out var s)
                && s.claudeOverride && !string.IsNullOrEmpty(s.resume)) return s.resume;
            if (!string.IsNullOrEmpty(_cfgSessionResume)) return _cfgSessionResume;
            return "manual";
        }

        /// <summary>Set by the host to open a file path in its own editor.</summary>
        public Action<string> OpenInHostEditor { get; set; }

        /// <summary>This process's own sanitised name, used to give the hook a
        /// per-host scope.</summary>
        private static string HostKey()
        {
            // If the process name cannot be read, the fallback "host" gives a stable scope.
            string name;
            try { name = Process.GetCurrentProcess().ProcessName; }
            catch { name = "host"; }
            var fast = new StringBuilder();
            // Only letters and digits survive, so "my-host 2" becomes "myhost2". A name with none
            // of them becomes "host".
            foreach (char c in name) if (char.IsLetterOrDigit(c)) fast.Append(c);
            return fast.Length > 0 ? fast.ToString() : "host";
        }

        // CLI fragment shared by claude and powershell+claude terminal types. preferResumeId
        // (or _forceResumeMain, set by RelaunchMain) resumes this session's own id whenever one
        // exists; otherwise the auto-load setting adds --continue (most recent).
        // --settings points at our per-host claude-settings.json so the hooks fire.
        private string BuildClaudeInvocation(bool preferResumeId = false)
        {
            // --resume and --continue are mutually exclusive. The session's own id wins whenever
            // one exists.
            string inv = "";
            // Force --resume for a MAIN relaunch (see RelaunchMain) so the replacement continues
            // the same transcript instead of starting a brand-new session.
            if ((preferResumeId || _forceResumeMain) && !string.IsNullOrEmpty(_sessionId))
                inv += " --resume " + _sessionId;
            else if (_cfgAutoLoad) inv += " --continue";
            if (_cfgSkipPerms)  inv += " --dangerously-skip-permissions";
            // The per-terminal Model choice rides straight onto the command line;
            // relaunch picks it up, exactly like _cfgSkipPerms does.
            if (!string.IsNullOrEmpty(_mainModelOverride))
                inv += " --model " + _mainModelOverride;
            if (!string.IsNullOrEmpty(_claudeSettingsPath)) inv += " --settings " + _claudeSettingsPath;
            // With session id "abc" and skip-permissions on, this gives "claude --resume abc
            // --dangerously-skip-permissions".
            return "claude" + inv;
        }

        private string BuildClaudeCommand()
        {
            string claudeCmd = BuildClaudeInvocation();
            // The main tab's terminal type: a per-terminal override wins, else the install default.
            // Switching it means destroying the shell and spawning the other (RelaunchMain).
            string term = !string.IsNullOrEmpty(_mainTermOverride) ? _mainTermOverride : _cfgTermType;
            // Any terminal value other than "powershell" gets cmd.exe, for example `cmd.exe /k
            // "claude --continue"`. Both /k and -NoExit keep the shell open after claude exits.
            return term == "powershell"
                ? "powershell.exe -NoExit -Command \"" + claudeCmd + "\""
                : "cmd.exe /k \"" + claudeCmd + "\"";
        }

        /// <summary>Restarts the main tab's Claude on its CURRENT session transcript after a
        /// per-terminal terminal-type switch (the shell itself cannot change under a live PTY).
        /// Forces --resume. No-op before the first start -- the switch then just becomes the
        /// tab's starting terminal type.</summary>
        private void RelaunchMain()
        {
            // Without a session id there is nothing to resume, so the new terminal type waits for
            // the first start.
            if (string.IsNullOrEmpty(_sessionId)) return;
            // The old PTY is disposed before another is started. A failed dispose must not block
            // the relaunch.
            try { _pty?.Dispose(); } catch { }
            _pty = null;
            // The flag is held only for this StartPty call. It is cleared right after, so later
            // starts go back to the auto-load rule.
            _forceResumeMain = true;
            termWeb.CoreWebView2?.ExecuteScriptAsync("window.termReset && window.termReset()");
            // With no column count recorded, no PTY is started here.
            if (_termCols > 0) StartPty(_termCols, _termRows);
            _forceResumeMain = false;
        }

        // How is the claude on PATH installed? Reads `where claude` so it detects WinGet/npm
        // wherever they landed (path-based, not assumed). "native" = already our build.
        // "conflict" = more than one manager, where `claude update` is package-manager aware
        // and fails.
        private static (string kind, List<string> found) DetectClaudeInstall()
        {
            // Keeps first-seen order, and drops a path that repeats case-insensitively.
            var found = new List<string>();
            try
            {
                var psi = new ProcessStartInfo("cmd.exe", "/c where claude")
                    { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
                using (var p = Process.Start(psi))
                {
                    if (p != null)
                    {
                        // Output is read to the end before waiting. The wait is capped at 5
                        // seconds.
                        string outp = p.StandardOutput.ReadToEnd();
                        p.WaitForExit(5000);
                        // `where` prints one path per line. Trim removes the '\r' left by
                        // splitting CRLF output on '\n'.
                        foreach (var line in (outp ?? "").Split('\n'))
                        {
                            var t = line.Trim();
                            if (t.Length == 0) continue;
                            bool dup = false;
                            foreach (var e in found) if (string.Equals(e, t, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                            if (!dup) found.Add(t);
                        }
                    }
                }
            }
            catch { }
            var present = new HashSet<string>();
            foreach (var path in found)
            {
                string lower = path.ToLowerInvariant();
                if (lower.Contains("\\.local\\bin\\")) present.Add("native");
                else if (lower.Contains("\\microsoft\\winget\\")) present.Add("winget");
                else if (lower.Contains("\\npm\\") || lower.Contains("\\node_modules\\")) present.Add("npm");
            }
            // Two different kinds, such as native plus npm, give "conflict". Two npm paths are
            // still just "npm".
            if (present.Count > 1) return ("conflict", found);
            // Exactly one kind was found, so it is returned.
            foreach (var k in present) return (k, found);
            // Nothing recognised, or `where` failed.
            return ("unknown", found);
        }

        /// <summary>Spawns the update command (`claude update`, a package-manager update or the
        /// native migration) in the update tab's own ConPTY session, streaming live output to the
        /// tab's xterm.js view.</summary>
        private void StartUpdatePty(TermInfo info)
        {
            // Does nothing if an update is already running or no column count is known yet. Retry
            // clears Pty first so this guard lets it start.
            if (info.Pty != null || info.Cols <= 0) return;
            try
            {
                // The capture is reset so a marker from an earlier run is not matched again.
                _updateOut.Clear();
                _updateMarkerSeen = false;
                // The default command goes through WrapCmdUpdate. A stored _updatePtyCommand is
                // used exactly as given.
                string cmd = string.IsNullOrEmpty(_updatePtyCommand) ? WrapCmdUpdate("claude update") : _updatePtyCommand;
                info.Pty = new ConPtySession();
                // The handler is attached before Start so no early output is lost.
                info.Pty.Output += (b) => OnUpdatePtyOutput(info, b);
                info.Pty.Start(cmd, ResolveCwd(), info.Cols, info.Rows);
            }
            catch (Exception ex)
            {
                // A start failure is written into the tab itself.
                WriteToView(info.View, Encoding.UTF8.GetBytes("\r\n[ClaudeSpeak] " + ex.Message + "\r\n"));
            }
        }

        /// <summary>Mirrors update output to the tab and, once the exit marker appears, parses the
        /// exit code after it and reports the result on the UI thread.</summary>
        private void OnUpdatePtyOutput(TermInfo info, byte[] b)
        {
            WriteToView(info.View, b);
            try
            {
                // All output is accumulated, so a marker split across two chunks is still found.
                _updateOut.Append(Encoding.UTF8.GetString(b));
                // Once the marker is seen only mirroring continues, so OnUpdateFinished is posted
                // once per run.
                if (_updateMarkerSeen) return;
                string all = _updateOut.ToString();
                int m = all.IndexOf(UpdateExitMarker, StringComparison.Ordinal);
                if (m < 0) return;
                _updateMarkerSeen = true;
                var tail = all.Substring(m + UpdateExitMarker.Length);
                // The first integer after the marker is the exit code, sign included: a tail of "
                // -1978335189\r\n" gives -1978335189. No digits, or a value outside Int32, gives
                // -1.
                var nm = Regex.Match(tail, @"-?\d+");
                int exit = (nm.Success && int.TryParse(nm.Value, out var v)) ? v : -1;
                // Only the text before the marker is cleaned and shown.
                string clean = CleanUpdateOutput(all.Substring(0, m));
                // The result dialogs must run on the UI thread.
                PostToUi(() => OnUpdateFinished(exit, clean));
            }
            catch { }
        }

        // exit handler (UI thread), fired once the marker + exit code are parsed off the
        // captured output. On success, completes cleanly; on failure offers Retry, which
        // restarts the same updater command in the same tab; Cancel completes (the tab closes).
        private void OnUpdateFinished(int exit, string message)
        {
            // -1978335189 == 0x8A15002B, the exit code `winget upgrade` returns when there is
            // nothing to upgrade -- a success, not a failure.
            bool ok = exit == 0 || exit == -1978335189;
            // A non-zero exit still counts as success when the output says the install is already
            // current. The phrases are matched in lower case.
            if (!ok && !string.IsNullOrWhiteSpace(message))
            {
                var ml = message.ToLowerInvariant();
                if (ml.Contains("up to date") || ml.Contains("no newer") || ml.Contains("no available upgrade")
                    || ml.Contains("already the latest") || ml.Contains("already up-to-date"))
                    ok = true;
            }
            if (ok)
            {
                System.Windows.Forms.MessageBox.Show(
                    string.IsNullOrWhiteSpace(message) ? "Claude Code is up to date." : message,
                    "Claude Update", System.Windows.Forms.MessageBoxButtons.OK, MessageBoxIcon.Information);
                CompleteUpdate();
            }
            else
            {
                // When the default command ran, _updatePtyCommand is null, so cmd is "" and the
                // last hint is chosen.
                string cmd = _updatePtyCommand ?? "";
                string hint;
                if (cmd.IndexOf("install.ps1", StringComparison.OrdinalIgnoreCase) >= 0)
                    hint = "The native install did not complete -- often a locked-down PowerShell execution policy, a blocked download, or no network. ";
                else if (cmd.IndexOf("claude update", StringComparison.OrdinalIgnoreCase) >= 0)
                    hint = "`claude update` did not complete -- the message above may say it is managed by a package manager (use the package-manager option) or is already current. ";
                else
                    hint = "This often means a Claude window is still running. ";
                string body = "The update did not complete (exit code " + exit + ").";
                if (!string.IsNullOrWhiteSpace(message)) body += "\r\n\r\n" + message;
                body += "\r\n\r\n" + hint + "Retry?";
                var r = System.Windows.Forms.MessageBox.Show(
                    body,
                    "Claude Update", System.Windows.Forms.MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning);
                // Retry only happens while the update tab still exists.
                if (r == System.Windows.Forms.DialogResult.Retry && _updateTab != null)
                {
                    // The old PTY is disposed and cleared so StartUpdatePty's null-Pty guard lets
                    // the retry start.
                    try { _updateTab.Pty?.Dispose(); } catch { }
                    _updateTab.Pty = null;
                    WriteToView(_updateTab.View, Encoding.UTF8.GetBytes("\r\n--- retrying update ---\r\n"));
                    StartUpdatePty(_updateTab);
                }
                else
                {
                    // Cancel, or the tab is already gone: reopen what was closed.
                    CompleteUpdate();
                }
            }
        }
    }
}
