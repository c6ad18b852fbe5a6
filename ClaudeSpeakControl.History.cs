/*
 * Connects the terminal sessions, the speak web page and on-disk state. Prompts and slash commands
 * go into a terminal as keystrokes, each step separated by short delays. Resume-picker presses
 * pass through a single-worker queue, and a debounced timer sets focus once that queue has stayed
 * empty. Hook payloads arrive as .txt files in a watched directory and are drained under a lock.
 * Each payload is parsed into a file edit, a command or a reply to speak, forwarded to the page,
 * and appended to a per-session history JSON file. History recorded before any session id is known
 * is buffered until EnsureSession binds the first id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace ClaudeSpeak
{
    public partial class ClaudeSpeakControl : UserControl
    {
        /// <summary>
        /// Runs the updater only when auto-update is on, an update is flagged, a terminal exists
        /// and there has been no activity for at least 90 seconds.
        /// </summary>
        private void CheckAutoUpdate()
        {
            if (!_cfgAutoUpdate || !_updateAvailable || _pty == null) return;
            if ((DateTime.UtcNow - _lastActivityUtc).TotalSeconds < 90) return;
            // The flag is cleared before the install check, so an npm or unknown install is also
            // not checked again until the flag is set anew.
            _updateAvailable = false; // one attempt per idle window; re-notified on next launch
            if (_nativeUpdateAttempted) return; // never spam the updater subprocess
            if (DetectClaudeInstall().kind != "native") return; // refuse npm/unknown installs
            _nativeUpdateAttempted = true;
            // The updater process is started and not awaited; its output is not read, and a start
            // failure is swallowed.
            try { Process.Start(new ProcessStartInfo("cmd.exe", "/c claude update")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            }); } catch { }
        }

        // Writes through the ACTIVE terminal (the Claude tab, or whichever hook instance
        // tab maps to the sending session).
        private async Task SendPromptAsync(string text, IReadOnlyList<string> files, bool interrupt)
        {
            // ActiveTermWrite supplies the write delegate, so every write below goes to the same
            // terminal even if the tab selection changes during the awaits.
            var inst = ActiveTermWrite();
            // Esc goes out on its own, and the 180 ms pause gives the terminal time to handle it
            // before the paste starts.
            if (interrupt) { inst(Esc.ToString()); await Task.Delay(180); }
            // Turns CRLF, a lone CR, NEL, and the Unicode line and paragraph separators into LF.
            // For example "a\r\nb\rc" becomes "a\nb\nc", so the only carriage return sent is the
            // final Enter.
            string payload = Regex.Replace(text, "\r\n?|[\\u0085\\u2028\\u2029]", "\n");
            if (files != null && files.Count > 0)
                payload = (payload.Length > 0 ? payload + "\n" : "") + "Attached file(s): " + string.Join(", ", files);
            // ESC[200~ and ESC[201~ are the bracketed-paste start and end markers, so embedded
            // newlines arrive as pasted text rather than as Enter presses.
            inst("\x1b[200~"); inst(payload); inst("\x1b[201~");
            // The pause keeps the Enter apart from the paste end marker, so it is read as a
            // separate key press.
            await Task.Delay(90);
            inst("\r");
            // Snap the terminal view to the bottom so the new prompt+response are visible
            var view = ActiveTermView();
            if (view?.CoreWebView2 != null)
            {
                // A short wait lets the submitted line render before the view scrolls.
                await Task.Delay(80);
                // The page function is called only if it exists, and script failures are ignored.
                try { await view.CoreWebView2.ExecuteScriptAsync("window.termScrollBottom && window.termScrollBottom()"); } catch { }
            }
        }

        /// <summary>
        /// Unlike SendPromptAsync, this always writes to the main terminal (_pty), and it sends the
        /// command as plain keystrokes without paste markers.
        /// </summary>
        private async Task SendSlashCommandAsync(string cmd, bool focusTerminal)
        {
            if (_pty == null) return;
            // Esc followed by a 120 ms pause clears any in-progress input before the command is
            // typed.
            _pty.Write(Esc.ToString());
            await Task.Delay(120);
            _pty.Write(cmd + "\r");
            if (focusTerminal)
            {
                // Focus is moved only after a delay, so the command has been written before the
                // terminal takes keyboard focus.
                await Task.Delay(150);
                termWeb.Focus();
                if (termWeb.CoreWebView2 != null)
                    await termWeb.CoreWebView2.ExecuteScriptAsync("window.termFocus && window.termFocus()");
            }
        }

        // Run [action] once output has been quiet for quietMs after >=1 chunk,
        // or after maxWaitMs regardless. Catches "screen redraw finished".
        private void RunWhenTerminalSettled(ConPtySession pty, Action action, int quietMs = 800, int maxWaitMs = 15000)
        {
            // With no session the action runs at once and synchronously; its exceptions are
            // swallowed, as in the timer path.
            if (pty == null) { try { action(); } catch { } return; }
            var sw = Stopwatch.StartNew();
            // -1 means no output has been seen yet, and the quiet test cannot pass until at least
            // one chunk has arrived.
            long lastOut = -1;
            bool fired = false;
            Action<byte[]> outHandler = _ => lastOut = sw.ElapsedMilliseconds;
            pty.Output += outHandler;
            // Settling is checked every 150 ms, so the action fires up to about 150 ms after the
            // condition is first met.
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            t.Tick += (ss, ee) =>
            {
                // Example with quietMs 800: last output at 2000 ms and a tick at 2850 ms gives 850
                // ≥ 800, so it fires.
                bool quiet = lastOut >= 0 && sw.ElapsedMilliseconds - lastOut >= quietMs;
                // maxWaitMs of 0 or less disables the cap. Callers passing int.MaxValue
                // effectively wait only for quiet, and with no output at all the timer keeps
                // polling.
                if ((quiet || (maxWaitMs > 0 && sw.ElapsedMilliseconds >= maxWaitMs)) && !fired)
                {
                    // fired is set before anything else, so a later tick cannot run the action a
                    // second time.
                    fired = true;
                    t.Stop();
                    // The output handler is detached when the action fires, so handlers do not
                    // pile up on a session that lives long.
                    pty.Output -= outHandler;
                    try { action(); } catch { }
                }
            };
            t.Start();
        }

        // Resume queue: enqueue an option-press keystroke for [pty], then start
        // the queue worker if it isn't already running. If it's already running,
        // the new request just waits its turn. Finalization (focus) is debounced
        // until the last queued resume has completed.
        private void EnqueueResume(ConPtySession pty, Microsoft.Web.WebView2.Wpf.WebView2CompositionControl view, string option, string sid)
        {
            // A null option counts as "manual". Case and surrounding spaces are normalized, so "
            // Full " matches "full".
            string opt = (option ?? "manual").Trim().ToLowerInvariant();
            LogDiag("RESUME enqueue opt=" + opt);
            _resumeQueue.Enqueue(new ResumeReq { Pty = pty, View = view, Opt = opt, Sid = sid ?? "" });
            if (opt == "summary" || opt == "full" || opt == "clear") _resumeAnyNonManual = true;
            // Only the most recently enqueued view and option decide where FinalizeResumeFocus
            // puts focus.
            _resumeLastView = view;
            _resumeLastOpt = opt;
            if (!string.IsNullOrEmpty(sid)) SeedResumeState(sid);
            // Each enqueue restarts the 1.2 s finalize timer, so focus waits for a burst of
            // resumes to finish.
            ResetResumeFinalize();
            // The worker is not awaited. _resumeWorking is what keeps a second worker from
            // starting while one is draining the queue.
            if (!_resumeWorking) { _resumeWorking = true; ProcessResumeQueueAsync(); }
        }

        // Serial worker: sends each terminal's resume-option press in turn, then
        // renames the resumed session once its terminal has settled.
        private async Task ProcessResumeQueueAsync()
        {
            while (_resumeQueue.Count > 0)
            {
                var req = _resumeQueue.Dequeue();
                // summary→1, full→2, clear→3. Anything else, including "manual", maps to 0 and
                // sends no picker selection.
                int optNum = req.Opt == "summary" ? 1 : req.Opt == "full" ? 2 : req.Opt == "clear" ? 3 : 0;
                if (optNum > 0)
                {
                    var v = req.View;
                    int num = optNum;
                    // The page script performs the selection. The call is not awaited, and the
                    // delay below spaces out successive terminals.
                    try { if (v?.CoreWebView2 != null) v.CoreWebView2.ExecuteScriptAsync("window.lcResumeSelect && window.lcResumeSelect(" + num + ")"); } catch { }
                    // For example, option 3 waits 3*80+500 = 740 ms before the next request is
                    // handled.
                    await Task.Delay((optNum * 80) + 500); // let the highlight walk land before the next terminal's keys
                }
                // /rename only after the resume-picker keystrokes have been sent.
                if (!string.IsNullOrEmpty(req.Sid) && _sessSettings.TryGetValue(req.Sid, out var ss) && !string.IsNullOrWhiteSpace(ss.name))
                {
                    var p = req.Pty; var nm = ss.name; var rsid = req.Sid;
                    // The rename waits for 700 ms of output quiet with no cap. The SendRenameAsync
                    // task is started without awaiting.
                    RunWhenTerminalSettled(p, () => { SendRenameAsync(p, nm, rsid, ""); }, 700, int.MaxValue);
                }
                // Resetting after each request keeps focus from being finalized while the queue is
                // still being worked.
                ResetResumeFinalize();
            }
            // The flag is cleared only once the queue is empty, and the final reset gives any late
            // enqueue a full 1.2 s window.
            _resumeWorking = false;
            ResetResumeFinalize();
        }

        // 1.2s after the queue last drains and no new resume arrives, finalize
        // focus exactly once. Manual => last view terminal. Otherwise => speak tab.
        private void ResetResumeFinalize()
        {
            // The timer is created once and reused. Its Tick stops it first, so each restart
            // produces at most one finalize.
            if (_resumeFinalizeTimer == null)
            {
                _resumeFinalizeTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1200) };
                _resumeFinalizeTimer.Tick += (s, e) => { _resumeFinalizeTimer.Stop(); FinalizeResumeFocus(); };
            }
            // Stop followed by Start restarts the full 1200 ms interval; this is what makes the
            // timer a debounce.
            _resumeFinalizeTimer.Stop();
            _resumeFinalizeTimer.Start();
        }

        private void FinalizeResumeFocus()
        {
            // If the worker is still running or requests are queued, finalizing is postponed by
            // another interval instead.
            if (_resumeWorking || _resumeQueue.Count > 0) { ResetResumeFinalize(); return; }
            bool returnManual = _resumeLastOpt == "manual";
            LogDiag("RESUME finalize -> " + (returnManual ? "terminal" : "speak"));
            if (returnManual) FocusTerminalView(_resumeLastView); else FocusSpeakTab();
            // Resetting the last view and option to "manual" means the next burst starts from
            // clean state.
            _resumeAnyNonManual = false;
            _resumeLastView = null;
            _resumeLastOpt = "manual";
        }

        private void FocusSpeakTab()
        {
            RunOnUi(() =>
            {
                // Each step has its own try, so a failed WPF focus still lets the page-side focus
                // script run.
                try { web.Focus(); } catch { }
                try { if (web.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync("window.focusSpeak && window.focusSpeak()"); } catch { }
            });
        }

        private void FocusTerminalView(Microsoft.Web.WebView2.Wpf.WebView2CompositionControl view)
        {
            if (view == null) return;
            RunOnUi(() =>
            {
                try { view.Focus(); } catch { }
                try { if (view.CoreWebView2 != null) view.CoreWebView2.ExecuteScriptAsync("window.termFocus && window.termFocus()"); } catch { }
            });
        }

        private async Task ApplyTermStyleAsync()
        {
            // Nothing is applied until a style has been recorded.
            if (_lastTermStyle == null) return;
            // The style object is serialized into a JSON literal inside the script, and the same
            // script is reused for every terminal.
            string js = "window.termStyle && window.termStyle(" + JsonSerializer.Serialize(_lastTermStyle) + ")";
            // A terminal whose session has its own style override is skipped. This applies to the
            // main tab here and to each extra tab below.
            if (termWeb.CoreWebView2 != null && !HasStyleOverride(_sessionId)) await termWeb.CoreWebView2.ExecuteScriptAsync(js);
            foreach (var t in _extraTerms)
            {
                if (HasStyleOverride(t.SessionId)) continue;
                try { if (t.View.CoreWebView2 != null) await t.View.CoreWebView2.ExecuteScriptAsync(js); } catch { }
            }
        }

        private void RestartPty()
        {
            // The session is disposed and cleared, but no new one is started here. Dispose errors
            // are ignored so the reference is always cleared.
            try { _pty?.Dispose(); } catch { }
            _pty = null;
            // Clears and refits the page terminal. The script is not awaited.
            termWeb.CoreWebView2?.ExecuteScriptAsync("window.termReset && window.termReset(); window.termFit && window.termFit();");
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // A failed navigation is logged, but the one-time initialization below still runs.
            if (!e.IsSuccess) LogDiag("speak.html navigation failed: " + e.WebErrorStatus.ToString());
            // _ready limits initialization to the first completed navigation; later navigations
            // only log failures.
            if (_ready) return; _ready = true;
            // The watcher starts before the first drain, so payloads written meanwhile are caught
            // by the event or by the drain loop.
            StartWatching();
            DrainQueue();
            PushVersion();
            // A host font size is pushed only when it is set and positive.
            if (HostFontPx.HasValue && HostFontPx.Value > 0) PushToPageAsync("window.hostFont", HostFontPx.Value.ToString());
            PushToPageAsync("window.setHostKind", IsVisualStudioHost ? "vs" : "standalone");
            if (web?.CoreWebView2 != null)
                web.CoreWebView2.ExecuteScriptAsync("window.setMailConfigured && window.setMailConfigured(" + (LoadSmtpConfig() != null ? "true" : "false") + ")");
        }

        private void PushVersion()
        {
            try
            {
                var v = this.GetType().Assembly.GetName().Version;
                if (v != null) PushToPageAsync("window.setVersion", v.Major + "." + v.Minor + "." + v.Build);
            }
            catch { }
        }

        private void StartWatching()
        {
            Directory.CreateDirectory(_queueDir);
            // Only *.txt names are watched, and both Created and Renamed trigger a drain. A writer
            // that renames a finished temp file into place is therefore picked up.
            _watcher = new FileSystemWatcher(_queueDir, "*.txt") { NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite, EnableRaisingEvents = true };
            _watcher.Created += (s, e) => DrainQueue();
            _watcher.Renamed += (s, e) => DrainQueue();
        }

        private void DrainQueue()
        {
            // The lock guards only the flag. A trigger that arrives while a drain is running
            // returns at once, and the running loop picks up its files on the next listing.
            lock (_drainLock) { if (_draining) return; _draining = true; }
            try
            {
                // The directory is listed again until empty, so files created during processing
                // are not missed.
                while (true)
                {
                    string[] files;
                    try { files = Directory.GetFiles(_queueDir, "*.txt"); } catch { return; }
                    if (files.Length == 0) return;
                    // Files are processed in case-insensitive name order.
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    foreach (var f in files)
                    {
                        string content = SafeRead(f);
                        // A file last written more than 120 seconds ago is stale. If its timestamp
                        // cannot be read, it is treated as fresh.
                        bool stale = false; try { stale = (DateTime.UtcNow - File.GetLastWriteTimeUtc(f)).TotalSeconds > 120; } catch { }
                        // Every file is deleted before its content is handled, stale or not, so a
                        // payload is not handled twice.
                        try { File.Delete(f); } catch { }
                        if (stale) continue;
                        if (string.IsNullOrWhiteSpace(content)) continue;
                        ProcessPayload(content);
                    }
                }
            }
            finally { lock (_drainLock) { _draining = false; } }
        }

        private void ProcessPayload(string content)
        {
            // These defaults mean content that is not a JSON object is handled as a "final" reply
            // whose text is the raw file content.
            string kind = "final"; string session = ""; string tool = "";
            string text = content;
            string fileJson = null; string filePath = ""; int fileAdded = 0, fileRemoved = 0; string fileAction = "edit";
            // Parse errors are swallowed. Any fields read before an error, such as a kind that is
            // not a string, keep their values, and the rest keep the defaults.
            try
            {
                using (var doc = JsonDocument.Parse(content))
                {
                    var root = doc.RootElement;
                    if (root.ValueKind == JsonValueKind.Object)
                    {
                        if (root.TryGetProperty("kind", out var k)) kind = k.GetString() ?? "final";
                        if (root.TryGetProperty("session", out var sn)) session = sn.GetString() ?? "";
                        if (string.Equals(kind, "file", StringComparison.OrdinalIgnoreCase))
                        {
                            // The whole raw JSON is forwarded to the page unchanged as the
                            // file-edit object.
                            fileJson = content;
                            filePath = root.TryGetProperty("path", out var fp) ? (fp.GetString() ?? "") : "";
                            // added and removed count only when they are integers that fit in
                            // Int32; otherwise they are 0.
                            fileAdded = root.TryGetProperty("added", out var ad) && ad.TryGetInt32(out int adi) ? adi : 0;
                            fileRemoved = root.TryGetProperty("removed", out var rm) && rm.TryGetInt32(out int rmi) ? rmi : 0;
                            fileAction = root.TryGetProperty("action", out var ac) ? (ac.GetString() ?? "edit") : "edit";
                        }
                        else if (root.TryGetProperty("text", out var t)) { text = t.GetString() ?? ""; if (root.TryGetProperty("tool", out var to)) tool = to.GetString() ?? ""; }
                    }
                }
            }
            catch { }
            // The session is bound before any history is added, so AddHistory files entries under
            // it rather than buffering them.
            if (!string.IsNullOrEmpty(session)) EnsureSession(session);
            if (string.Equals(kind, "file", StringComparison.OrdinalIgnoreCase) && fileJson != null)
            {
                string fj = fileJson;
                // fj is embedded directly as a JavaScript object literal.
                RunOnUi(() => { if (web.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync("window.addFileEdit && window.addFileEdit(" + fj + ")"); });
                if (!string.IsNullOrEmpty(filePath))
                {
                    // History line for the inline file block — read → "Read <path>";
                    // write → "Wrote <path> (+a,-r)"; edit → "Edited <path> (+a,-r)".
                    string verb = fileAction == "read" ? "Read" : fileAction == "write" ? "Wrote" : "Edited";
                    // Example: action "edit", path a.cs, added 3 and removed 1 gives "Edited a.cs
                    // (+3,-1)". Any action other than read or write counts as an edit.
                    string histText = fileAction == "read" ? (verb + " " + filePath) : (verb + " " + filePath + "  (+" + fileAdded + ",-" + fileRemoved + ")");
                    AddHistory("file", histText, session, filePath);
                }
                // File payloads are shown and recorded but never spoken.
                return;
            }
            if (string.Equals(kind, "command", StringComparison.OrdinalIgnoreCase))
            {
                // Serializing builds a JS-safe object literal from the fields.
                string payload = JsonSerializer.Serialize(new { tool = tool, text = text, session = session });
                RunOnUi(() => { if (web.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync("window.addCommand && window.addCommand(" + payload + ")"); });
                // For commands the history key is the command text itself.
                AddHistory("code", text, session, text);
                return;
            }
            bool isIntermediate = string.Equals(kind, "intermediate", StringComparison.OrdinalIgnoreCase);
            // Intermediate replies honor this session's auto-read flag.
            if (isIntermediate && !PlayIntermediateFor(session)) return;
            // The "No response requested" placeholder is dropped before deduplication, so it never
            // becomes the last spoken text.
            if (IsNoResponsePlaceholder(text)) return;
            if (string.IsNullOrWhiteSpace(text)) return;
            string skey = session ?? "";
            string norm = NormSpoken(text);
            _lastSpokenNorm.TryGetValue(skey, out var prev0);
            // Deduplication is per session. An identical text is skipped, and so is an
            // intermediate that is a prefix of the previous text: after "Done. Tests pass." an
            // intermediate "Done." is not spoken.
            bool isNew = norm.Length == 0 || (norm != (prev0 ?? "") &&
                         !(isIntermediate && (prev0 ?? "").Length > 0 && (prev0 ?? "").StartsWith(norm, System.StringComparison.Ordinal)));
            if (!isNew) return;
            // The entry is recorded before speaking, so a repeat payload arriving during speech is
            // still suppressed.
            _lastSpokenNorm[skey] = norm;

            AddHistory("received", text, session);
            string speakText = text;
            string speakSession = session;
            // Speech is started through RunOnUi.
            RunOnUi(() => SpeakAsync(speakText, speakSession));
        }

        private static string NormSpoken(string s)
        {
            // Collapses each run of whitespace to a single space and trims the ends; null becomes
            // "".
            return Regex.Replace(s ?? "", "\\s+", " ").Trim();
        }

        private static bool IsNoResponsePlaceholder(string s)
        {
            // Ignores case, spacing and trailing periods, so "no  response requested..." matches.
            return string.Equals(NormSpoken(s).TrimEnd('.').Trim(), "No response requested", System.StringComparison.OrdinalIgnoreCase);
        }

        // ---------- VS session history ----------
        // History lives in $HOME/.claude/claudespeak/history/{sid}.json.
        private static string HistoryDir()
        {
            // Resolves to .claude/claudespeak/history under the user profile.
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "claudespeak", "history");
            // If creating the directory fails, the path is still returned, and later reads and
            // writes fail quietly.
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }
        private static string SanitizeSid(string sid)
        {
            var o = new StringBuilder();
            // Keeps only letters, digits, '-' and '_', so "ab/c..d" becomes "abcd". Different ids
            // can therefore share a file.
            foreach (char c in sid) if (char.IsLetterOrDigit(c) || c == '-' || c == '_') o.Append(c);
            // An id with no allowed characters maps to "unknown".
            return o.Length > 0 ? o.ToString() : "unknown";
        }
        private static string HistoryFile(string sid) { return Path.Combine(HistoryDir(), SanitizeSid(sid) + ".json"); }
        private static List<HistEntry> ReadHist(string path)
        {
            // A missing or unreadable file yields an empty list, and the next write replaces the
            // file.
            try { if (File.Exists(path)) return JsonSerializer.Deserialize<List<HistEntry>>(File.ReadAllText(path)) ?? new List<HistEntry>(); } catch { }
            return new List<HistEntry>();
        }
        private static void WriteHist(string path, List<HistEntry> list)
        {
            // Written as UTF-8 without a BOM; write errors are ignored.
            try { File.WriteAllText(path, JsonSerializer.Serialize(list), new UTF8Encoding(false)); } catch { }
        }

        // Newest JSONL (by LastWriteUtc) under ~/.claude/projects/{cwd-sanitized}/.
        // "" when none exist.
        private string ResolveSessionIdFromTranscripts()
        {
            try
            {
                // The slug replaces ':', '\\' and '/' with '-', so C:\src\app becomes C--src-app.
                string slug = ResolveCwd().Replace(':', '-').Replace('\\', '-').Replace('/', '-');
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects", slug);
                if (!Directory.Exists(dir)) return "";
                string newest = ""; DateTime best = DateTime.MinValue;
                // Picks the file with the latest write time. On a tie the first file listed is
                // kept.
                foreach (var f in Directory.GetFiles(dir, "*.jsonl")) { DateTime t = File.GetLastWriteTimeUtc(f); if (t > best) { best = t; newest = f; } }
                // The transcript's file name without .jsonl is the session id.
                return newest == "" ? "" : Path.GetFileNameWithoutExtension(newest);
            }
            catch { return ""; }
        }

        // Every session currently open in VS, in tab order: main first, then the
        // extra instance tabs. Excludes a main session whose tab was closed.
        private List<(string sid, string name)> LoadedSessions()
        {
            var list = new List<(string, string)>();
            // The main session is listed only when its tab is open and it has an id. Extra tabs
            // without an id are skipped below.
            if (!_mainTabClosed && !string.IsNullOrEmpty(_sessionId)) list.Add((_sessionId, _mainTermName));
            foreach (var t in _extraTerms) if (!string.IsNullOrEmpty(t.SessionId)) list.Add((t.SessionId, t.Name));
            return list;
        }

        // True when the session's tab is already open in VS.
        private bool IsSessionLoaded(string sid)
        {
            if (string.IsNullOrEmpty(sid)) return false;
            // Unlike LoadedSessions, this matches the main id even when the main tab is closed.
            if (sid == _sessionId) return true;
            foreach (var t in _extraTerms) if (t.SessionId == sid) return true;
            return false;
        }

        // Bind [sid] to the main tab: take over its name, flush buffered
        // history, restore mute/style and record it in the ledger.
        private void SetMainSession(string sid)
        {
            // Rename main tab to the persisted name for this session.
            _sessionId = sid;
            // The persisted name replaces the main tab name only when one exists and is not blank.
            if (!string.IsNullOrEmpty(sid) && _sessSettings.TryGetValue(sid, out var mSs) && !string.IsNullOrWhiteSpace(mSs.name))
                RunOnUi(() => { _mainTermName = mSs.name; if (_mainNameBlock != null) _mainNameBlock.Text = mSs.name; });
            // Replay history buffered before any session was known.
            lock (_histLock)
            {
                // Buffered entries are [dir, text, key] arrays. They are flushed under the same
                // lock AddHistory buffers with, so none are lost between the flush and the clear.
                foreach (var h in _histBuffer) AppendHistFile(_sessionId, h[0], h[1], h.Length > 2 ? h[2] : "");
                _histBuffer.Clear();
            }
            // Restore the main session's muted state from the persisted set.
            ApplyPersistedMuteMain();
            // Restore named style for this session if one was saved (main tab).
            RunOnUi(() => ApplySessionStyle(termWeb, _sessionId));
            // The ledger entry records the tab name as it stands at this point.
            AddSpeakLedger(sid, _mainTermName, ResolveCwd());
        }

        // Bind a live session to its tab. First sid on a fresh claude -> main
        // tab. When extras are queued (NewInstance) the new sid belongs to the
        // next pending instance.
        private void EnsureSession(string sidRaw)
        {
            if (string.IsNullOrWhiteSpace(sidRaw)) return;
            string sid = sidRaw;
            // Already bound? Refresh nothing, return.
            if (IsSessionLoaded(sid)) return;
            // A pending main resume takes priority over pending new instances.
            if (_pendingResumeMain)
            {
                _pendingResumeMain = false;
                SetMainSession(sid);
            }
            else if (_pendingInstances.Count > 0)
            {
                // Pending instances claim new ids in first-in, first-out order.
                var ti = _pendingInstances.Dequeue();
                ti.SessionId = sid;
                if (ti.PendingOverride != null)
                {
                    // Apply the settings held for this terminal now that its sid is known.
                    _sessSettings[sid] = ti.PendingOverride;
                    ti.PendingOverride = null;
                    SaveSessSettings();
                    FlushNewSessionOverrides(sid);
                }
                // Restore this session's muted flag from disk.
                ApplyPersistedMute(ti);
                RunOnUi(() => { ApplySessionStyle(ti.View, ti.SessionId); });
                AddSpeakLedger(sid, ti.Name, ti.WorkDir);
                // Now sid is known — refresh the open-sessions list.
                SaveOpenSessions();
            }
            else if (string.IsNullOrEmpty(_sessionId))
            {
                SetMainSession(sid);
            }
            else
            {
                // Queue empty + _sessionId set: claim the actively-selected dynamic
                // tab, or the main tab when that is selected.
                TermInfo selTi = null;
                try
                {
                    // Reads the selected tab through RunOnUi<T>. A tab without a TermInfo tag, or
                    // a failure, falls back to binding the main tab.
                    selTi = this.RunOnUi<TermInfo>(() => (_bottomTabs?.SelectedItem as System.Windows.Controls.TabItem)?.Tag as TermInfo);
                }
                catch { }
                if (selTi != null)
                {
                    selTi.SessionId = sid;
                    ApplyPersistedMute(selTi);
                    RunOnUi(() => { ApplySessionStyle(selTi.View, selTi.SessionId); });
                    AddSpeakLedger(sid, selTi.Name, selTi.WorkDir);
                    SaveOpenSessions();
                }
                else
                {
                    SetMainSession(sid);
                }
            }
            // Every path that binds a new id ends by resending the full history to the page.
            PushHistory();
        }

        private void AddHistory(string dir, string text, string sid, string key = "")
        {
            // Blank text is never recorded.
            if (string.IsNullOrWhiteSpace(text)) return;
            // With no id given, the entry goes to the main session.
            if (string.IsNullOrEmpty(sid)) sid = _sessionId;
            if (string.IsNullOrEmpty(sid))
            {
                // No session yet: buffer until one is adopted.
                lock (_histLock) _histBuffer.Add(new[] { dir, text, key });
                return;
            }
            AppendHistFile(sid, dir, text, key);
            PushHistory();
        }

        private void AppendHistFile(string sid, string dir, string text, string key = "")
        {
            string path = HistoryFile(sid);
            var list = ReadHist(path);
            // The id combines the current ticks with the list length. t is Unix time in
            // milliseconds.
            list.Add(new HistEntry { id = DateTime.UtcNow.Ticks + "_" + list.Count, dir = dir, text = text, t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), key = key });
            // Only the newest 400 entries are kept: with 401 entries the oldest one is dropped.
            if (list.Count > 400) list = list.GetRange(list.Count - 400, 400);
            // Each append reads and rewrites the whole file.
            WriteHist(path, list);
        }

        private string ActiveSessionId()
        {
            // Only tabs tagged with a TermInfo and holding an id count; any other selection falls
            // back to the main session.
            var ti = (_bottomTabs?.SelectedItem as System.Windows.Controls.TabItem)?.Tag as TermInfo;
            if (ti != null && !string.IsNullOrEmpty(ti.SessionId)) return ti.SessionId;
            return _sessionId;
        }

        private void PushActiveSession()
        {
            string sid = ActiveSessionId();
            if (web?.CoreWebView2 != null)
                web.CoreWebView2.ExecuteScriptAsync("window.setActiveSession && window.setActiveSession(" + JsonSerializer.Serialize(sid) + ")");
        }

        private void OnBottomTabChanged(object sender, SelectionChangedEventArgs e)
        {
            PushActiveSession();
            // BringIntoView is deferred at Background priority, so it runs after the selection
            // change has been processed.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try { (_bottomTabs.SelectedItem as System.Windows.Controls.TabItem)?.BringIntoView(); } catch { }
            }), DispatcherPriority.Background);
        }

        private void SelectSessionTab(string sid)
        {
            foreach (var item in _bottomTabs.Items)
            {
                var tab = item as System.Windows.Controls.TabItem;
                if (tab == null) continue;
                // A tab without a TermInfo tag stands for the main session.
                string tabSid = tab.Tag is TermInfo ti ? ti.SessionId : _sessionId;
                if (!string.IsNullOrEmpty(tabSid) && tabSid == sid)
                {
                    // Selection is set only when it differs, so the tab-changed handler is not
                    // raised for no reason.
                    if (_bottomTabs.SelectedItem != tab) _bottomTabs.SelectedItem = tab;
                    break;
                }
            }
            // The active session is pushed even when no tab matched.
            PushActiveSession();
        }

        private void ClearHistory(string sid, string dir)
        {
            try
            {
                // "*" removes entries of the given direction from every history file.
                if (sid == "*")
                {
                    foreach (var f in Directory.GetFiles(HistoryDir(), "*.json"))
                    {
                        var h = ReadHist(f); h.RemoveAll(e => e.dir == dir); WriteHist(f, h);
                    }
                }
                else
                {
                    // An empty id means the main session; with neither, nothing is cleared.
                    if (string.IsNullOrEmpty(sid)) sid = _sessionId;
                    if (!string.IsNullOrEmpty(sid))
                    {
                        string f = HistoryFile(sid);
                        var h = ReadHist(f); h.RemoveAll(e => e.dir == dir); WriteHist(f, h);
                    }
                }
            }
            catch { }
            // The page is refreshed even if clearing failed.
            PushHistory();
        }

        private void PushHistory()
        {
            string json;
            var tabs = new List<object>();
            foreach (var (sid, name) in LoadedSessions())
            {
                // A per-session voice is sent only when that session's listen override is on;
                // otherwise it is empty.
                string voice = _sessSettings.TryGetValue(sid, out var ss) && ss.listenOverride ? ss.voice : "";
                var history = ReadHist(HistoryFile(sid));
                bool hasReceived = false;
                foreach (var hh in history) if (hh.dir == "received" && !string.IsNullOrWhiteSpace(hh.text)) { hasReceived = true; break; }
                // When no received entry exists, transcript messages (AllAssistantMessages with
                // 60) are put before the stored entries as received items with ids "tx_<ms>". They
                // are shown but never written to the history file.
                if (!hasReceived)
                {
                    var s = AllAssistantMessages(sid, 60);
                    if (s.Count > 0)
                    {
                        var syn = new List<HistEntry>();
                        foreach (var m in s) syn.Add(new HistEntry { id = "tx_" + m.ms, dir = "received", text = m.text, t = m.ms, key = "" });
                        syn.AddRange(history);
                        history = syn;
                    }
                }
                tabs.Add(new { sid = sid, name = name, voice = voice, entries = history });
            }
            // If serialization fails, the page gets an empty list.
            try { json = JsonSerializer.Serialize(tabs); } catch { json = "[]"; }
            // The JSON is embedded as a JS literal, and the active session is pushed after
            // loading, so the page knows which tab to show.
            RunOnUi(() => { if (web.CoreWebView2 != null) { web.CoreWebView2.ExecuteScriptAsync("window.loadHistoryData && window.loadHistoryData(" + json + ")"); PushActiveSession(); } });
        }

    }
}
