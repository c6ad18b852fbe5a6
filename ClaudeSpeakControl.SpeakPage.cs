/*
 * Bridges the web page hosted in the WebView2 to native code. OnWebMessage parses each JSON string
 * the page posts and dispatches on its "type" field. Some cases store settings or state in fields
 * directly. Others queue work on the UI dispatcher through RunOnUi. The helpers below decide when
 * a spoken turn is prefixed with its session name, switch to the speaking session, type model
 * changes into running terminals, and answer file requests by calling page scripts. _speakHasDraft
 * and _deferredSwitchSid work as a pair across messages, so a switch to the speaker waits until
 * the Speak composer's draft is gone. The first "claudeconfig" message also triggers the startup
 * auto-load of saved sessions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ClaudeSpeak
{
    /// <summary>
    /// The chat panel: hosts the web app in a WebView2 and bridges its messages to the native
    /// speech, terminal and session code.
    /// </summary>
    public partial class ClaudeSpeakControl : UserControl
    {

        // Prefix the spoken turn with its session's name ONLY when several sessions load at once AND TWO
        // OR MORE of them speak with the same voice — so the user can tell those apart by ear. Unique
        // voices need no prefix, and with one session open (or none) loaded nothing extra is spoken.
        private bool ShouldPrefixName(string sid)
        {
            // A null or empty sid gets no prefix, and no sessions are looked up.
            if (string.IsNullOrEmpty(sid)) return false;
            var all = LoadedSessions();
            // With a single loaded session, or none, the count is at most 1 and nothing is
            // prefixed.
            if (all.Count <= 1) return false;
            string mine = VoiceFor(sid);
            // The count includes this session itself, hence "> 1". For example, with three loaded
            // sessions using voices A, A and B, a session with voice A counts 2 and is prefixed,
            // while the B session counts 1 and is not. The comparison is ordinal, so voice names
            // that differ only in case count as different voices.
            return all.Count(o => string.Equals(VoiceFor(o.sid), mine, StringComparison.Ordinal)) > 1;
        }

        /// <summary>
        /// Resolves a display name in order: the main terminal's name for the main session id, then
        /// the first extra terminal with a matching SessionId, else an empty string (also returned
        /// for a null or empty sid).
        /// </summary>
        private string SessionName(string sid)
        {
            if (string.IsNullOrEmpty(sid)) return "";
            if (sid == _sessionId) return _mainTermName;
            foreach (var o in _extraTerms) if (o.SessionId == sid) return o.Name;
            return "";
        }

        /// <summary>
        /// Handles every message the page posts. Empty messages and messages without "type" are
        /// ignored. Any exception while parsing or handling, such as GetBoolean on a non-boolean
        /// value, is swallowed by the outer catch, so that message is dropped silently. Cases that
        /// touch controls go through RunOnUi. A few cases, such as speakDraft, the history cases
        /// and uiconfig, update state directly on the event's thread.
        /// </summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                string json = e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(json)) return;
                using (var doc = JsonDocument.Parse(json))
                {
                    var r = doc.RootElement;
                    if (!r.TryGetProperty("type", out var ty)) return;
                    switch (ty.GetString())
                    {
                        case "mic":
                            { var go = r.TryGetProperty("value", out var v) && v.GetBoolean();
                              RunOnUi(() => SetMic(go)); }
                            break;
                        case "tab":
                            RunOnUi(() => OnTabSelected(r.TryGetProperty("name", out var nm2) ? nm2.GetString() : null));
                            break;
                        case "speaking":
                            { string spk = r.TryGetProperty("sid", out var si) ? si.GetString() ?? "" : "";
                              RunOnUi(() => OnSpeakingChanged(spk)); }
                            break;
                        case "speakDraft":
                            // The page reports whether the Speak composer holds unsent text. When
                            // the draft clears, a switch held back by OnSpeakingChanged is taken
                            // now. The pending sid is cleared before queueing, so the switch runs
                            // only once.
                            _speakHasDraft = r.TryGetProperty("draft", out var dr) && dr.GetBoolean();
                            if (!_speakHasDraft && !string.IsNullOrEmpty(_deferredSwitchSid))
                            { string pend = _deferredSwitchSid; _deferredSwitchSid = ""; RunOnUi(() => SwitchToTrackedSession(pend)); }
                            break;
                        case "addFile":
                            RunOnUi(PickFile);
                            break;
                        case "pickFolder":
                            RunOnUi(PickFolder);
                            break;
                        case "pasteImage":
                            { string d = r.TryGetProperty("dataUrl", out var du) ? du.GetString() : null;
                              // A missing or empty data URL is ignored.
                              if (!string.IsNullOrEmpty(d)) RunOnUi(() => SavePastedImage(d)); }
                            break;
                        case "restart": RunOnUi(RestartPty); break;
                        case "session":
                            // The flag is set here, on the event's thread, before /resume is
                            // queued, so it is already true when the command is sent.
                            _pendingResumeMain = true;
                            RunOnUi(() => SendSlashCommandAsync("/resume", true));
                            break;
                        case "newSession": HandleNewSession(r); break;
                        case "send":
                            {
                                // A missing or null "text" becomes "", so a files-only send still
                                // works.
                                string text = (r.TryGetProperty("text", out var t) ? t.GetString() : "") ?? "";
                                bool interrupt = r.TryGetProperty("interrupt", out var iv) && iv.GetBoolean();
                                var sendFiles = new System.Collections.Generic.List<string>();
                                // Only non-blank strings are kept from "files". A non-string
                                // element makes GetString throw, and the whole message is dropped.
                                if (r.TryGetProperty("files", out var fv) && fv.ValueKind == JsonValueKind.Array)
                                    foreach (var el in fv.EnumerateArray()) { string s = el.GetString(); if (!string.IsNullOrWhiteSpace(s)) sendFiles.Add(s); }
                                // Nothing is sent when both the text and the file list are empty.
                                if (string.IsNullOrWhiteSpace(text) && sendFiles.Count <= 0) break;
                                // Only non-blank text is recorded in history, against the session
                                // that is active when the message arrives, before the send is
                                // queued.
                                if (!string.IsNullOrWhiteSpace(text)) AddHistory("sent", text, ActiveSessionId(), "");
                                RunOnUi(() => SendPromptAsync(text, sendFiles, interrupt));
                            }
                            break;
                        case "login": RunOnUi(() => SendSlashCommandAsync("/login", true)); break;
                        case "help": RunOnUi(() => SendSlashCommandAsync("/help", false)); break;
                        case "model":
                            {
                                string mm = r.TryGetProperty("value", out var mv) ? mv.GetString() : null;
                                // _cfgModel is updated even when the value is missing (it becomes
                                // ""). Only a non-blank model is typed into the terminals.
                                _cfgModel = mm ?? "";
                                if (!string.IsNullOrWhiteSpace(mm)) RunOnUi(() => _ = ApplyModelAsync(mm));
                            }
                            break;
                        case "deleteSession":
                        case "pickSessionFolder":
                        case "openSessionTab":
                        case "deleteLedger":
                        case "sessionsList":
                            // All five session-drawer messages share one handler, which receives
                            // the type name to tell them apart.
                            HandleSessionDrawerMsg(ty.GetString() ?? "", r);
                            break;
                        case "selectSession":
                            {
                                string sel = r.TryGetProperty("sid", out var sv) ? sv.GetString() : null;
                                if (!string.IsNullOrEmpty(sel)) RunOnUi(() => SwitchToTrackedSession(sel));
                            }
                            break;
                        case "syncActiveSession":
                            RunOnUi(PushActiveSession);
                            break;
                        case "historyGet":
                            PushHistory();
                            break;
                        case "historyRemove":
                            {
                                // Removal needs a history id. A missing sid is passed as "".
                                string sid = r.TryGetProperty("sid", out var ia) ? ia.GetString() ?? "" : "";
                                string hid = r.TryGetProperty("id", out var ib) ? ib.GetString() : null;
                                if (!string.IsNullOrEmpty(hid)) RemoveHistory(sid, hid);
                                break;
                            }
                        case "historyClear":
                            {
                                string sid = r.TryGetProperty("sid", out var ic) ? ic.GetString() ?? "" : "";
                                string dir = r.TryGetProperty("dir", out var idv) ? idv.GetString() ?? "" : "";
                                // Clearing needs a non-empty "dir". A missing sid is passed as "".
                                if (!string.IsNullOrEmpty(dir)) ClearHistory(sid, dir);
                                break;
                            }
                        case "termstyle":
                            // The whole raw message JSON is kept in _lastTermStyle, not just
                            // selected fields.
                            _lastTermStyle = json;
                            RunOnUi(() => _ = ApplyTermStyleAsync());
                            break;
                        case "termkey":
                            {
                                // Arrow / Enter / Esc pressed in the terminal tab while a code block
                                // selector is up — forward to the CodePty as ConPTY-style escape bytes.
                                string k = r.TryGetProperty("key", out var kv) ? kv.GetString() : null;
                                string seq = null;
                                switch (k)
                                {
                                    // These are standard VT cursor-key sequences: ESC [ A for up,
                                    // B for down, C for right, D for left. Enter is sent as a
                                    // carriage return and Esc as a lone escape byte. An unknown or
                                    // missing key leaves seq null, so nothing is written.
                                    case "up": seq = Esc + "[A"; break;
                                    case "down": seq = Esc + "[B"; break;
                                    case "right": seq = Esc + "[C"; break;
                                    case "left": seq = Esc + "[D"; break;
                                    case "enter": seq = "\r"; break;
                                    case "esc": seq = Esc.ToString(); break;
                                }
                                // _codePty is checked when the queued action runs, so a terminal
                                // closed in the meantime simply gets nothing.
                                if (seq != null) RunOnUi(() => { if (_codePty != null) _codePty.Write(seq); });
                                break;
                            }
                        case "logVoices":
                            {
                                // Writes the voice names reported by the page to voices.txt in
                                // _dir, replacing any earlier copy, under a header that gives the
                                // count. Write errors are ignored.
                                var names = ReadStringArray(r, "names");
                                try
                                {
                                    string tmp = Path.Combine(_dir, "voices.txt");
                                    File.WriteAllText(tmp, "Voices exposed to WebView2 (" + names.Count + "):\r\n" + string.Join("\r\n", names));
                                }
                                catch { }
                                break;
                            }
                        case "voiceList":
                            // The voice list is kept as raw JSON array text. A missing or
                            // non-array "voices" leaves the previous value in place.
                            if (r.TryGetProperty("voices", out var vl) && vl.ValueKind == JsonValueKind.Array) _voiceListJson = vl.GetRawText();
                            break;
                        case "claudeconfig":
                            // firstCfg is captured before _cfgReceived is set, so the startup
                            // auto-load of saved session tabs runs only for the first claudeconfig
                            // message.
                            var firstCfg = !_cfgReceived;
                            // Defaults when a field is missing: termType "cmd", workDir "",
                            // sessionResume "manual", and the booleans false. A missing model
                            // keeps the previous _cfgModel.
                            _cfgTermType = r.TryGetProperty("termType", out var cTt) ? cTt.GetString() ?? "cmd" : "cmd";
                            _cfgWorkDir = r.TryGetProperty("workDir", out var cWd) ? cWd.GetString() ?? "" : "";
                            _cfgSkipPerms = r.TryGetProperty("skipPerms", out var csp) && csp.GetBoolean();
                            _cfgAutoLoad = r.TryGetProperty("autoLoad", out var cla) && cla.GetBoolean();
                            _cfgAutoUpdate = r.TryGetProperty("autoUpdate", out var cau) && cau.GetBoolean();
                            _cfgSessionResume = r.TryGetProperty("sessionResume", out var csr) ? csr.GetString() ?? "manual" : "manual";
                            _cfgModel = r.TryGetProperty("model", out var cm) ? cm.GetString() ?? "" : _cfgModel;
                            _cfgReceived = true;
                            bool restart = r.TryGetProperty("restart", out var crs) && crs.GetBoolean();
                            // With auto-load on and no main session yet, a session id is resolved
                            // from the transcripts. This happens on the event's thread, before the
                            // layout push is queued.
                            if (_cfgAutoLoad && string.IsNullOrEmpty(_sessionId)) EnsureSession(ResolveSessionIdFromTranscripts());
                            // Defer the layout push to RunOnUi so it runs on the captured dispatcher.
                            RunOnUi(() => { try { _ = ApplyClaudeConfigLayoutAsync(restart); } catch { } });
                            if (firstCfg) AutoLoadSessionsAtStartup(); // apply the saved per-session tabs once
                            break;
                        case "uiconfig":
                            // In the uiconfig fields, the pattern "!TryGetProperty || value" makes
                            // displayFiles, lsnEnable, highlight and autoSwitch default to true
                            // when absent. The other booleans default to false. voice and hlColor
                            // keep their previous values when absent.
                            _cfgPlayIntermediate = r.TryGetProperty("playIntermediate", out var tip) && tip.GetBoolean();
                            _cfgDisplayCode = r.TryGetProperty("displayCode", out var dcv) && dcv.GetBoolean();
                            _cfgDisplayFiles = !r.TryGetProperty("displayFiles", out var dfv) || dfv.GetBoolean();
                            _cfgOpenFilesIn = r.TryGetProperty("openFilesIn", out var ofi) ? ofi.GetString() ?? "editor" : "editor";
                            _cfgSttMethod = r.TryGetProperty("sttMethod", out var sm) ? sm.GetString() ?? "windows" : "windows";
                            _cfgSwitchToSpeaker = r.TryGetProperty("switchToSpeaker", out var sts) && sts.GetBoolean();
                            _cfgLsnEnable = !r.TryGetProperty("lsnEnable", out var lenv) || lenv.GetBoolean();
                            _cfgVoice = r.TryGetProperty("voice", out var vo) ? vo.GetString() ?? "" : _cfgVoice;
                            _cfgHighlight = !r.TryGetProperty("highlight", out var hlv) || hlv.GetBoolean();
                            _cfgHlColor = r.TryGetProperty("hlColor", out var hlc) ? (hlc.GetString() ?? _cfgHlColor) : _cfgHlColor;
                            _cfgAutoSwitch = !r.TryGetProperty("autoSwitch", out var aso) || aso.GetBoolean();
                            // switchDelay changes only when an integer is present, and it is not
                            // clamped.
                            if (r.TryGetProperty("switchDelay", out var sdv) && sdv.TryGetInt32(out int sdn)) _cfgSwitchDelay = sdn;
                            // The mic timeout is clamped to 1–10 seconds. For example, 0 becomes
                            // 1, 15 becomes 10, and 4 stays 4. A missing or non-integer value
                            // keeps the old setting.
                            if (r.TryGetProperty("micTimeout", out var man) && man.TryGetInt32(out int min)) { _cfgMicTimeout = Math.Max(1, Math.Min(10, min)); }
                            // A recognizer that already exists gets the new timeout for both
                            // end-silence timeouts at once. Errors setting them are ignored.
                            if (_stt != null) { try { _stt.EndSilenceTimeout = TimeSpan.FromSeconds(_cfgMicTimeout); _stt.EndSilenceTimeoutAmbiguous = TimeSpan.FromSeconds(_cfgMicTimeout); } catch { } }
                            WriteFlagFile();
                            break;
                        case "updateClaude": RunOnUi(BeginClaudeUpdateUI); break;
                        case "submitReport":
                            {
                                // The report kind defaults to "bug". The name, company, email and
                                // description fields default to "".
                                string rk = r.TryGetProperty("kind", out var kk) ? kk.GetString() ?? "bug" : "bug";
                                string rn = r.TryGetProperty("name", out var rnv) ? rnv.GetString() ?? "" : "";
                                string rc = r.TryGetProperty("company", out var rc2) ? rc2.GetString() ?? "" : "";
                                string re = r.TryGetProperty("email", out var re2) ? re2.GetString() ?? "" : "";
                                string rd = r.TryGetProperty("description", out var rd2) ? rd2.GetString() ?? "" : "";
                                bool incF = r.TryGetProperty("includeFiles", out var ia) && ia.GetBoolean();
                                SubmitReport(rk, rn, rc, re, rd, incF);
                                break;
                            }
                        case "openExternal":
                            { string u = r.TryGetProperty("url", out var uv) ? uv.GetString() : null;
                              // Only absolute http, https and mailto URIs are handed to the shell.
                              // Relative strings and other schemes are ignored, and launch
                              // failures are swallowed.
                              if (!string.IsNullOrWhiteSpace(u) && Uri.TryCreate(u, UriKind.Absolute, out var ou)
                                  && (ou.Scheme == Uri.UriSchemeHttp || ou.Scheme == Uri.UriSchemeHttps || ou.Scheme == Uri.UriSchemeMailto))
                                  RunOnUi(() => { try { Process.Start(new ProcessStartInfo(u) { UseShellExecute = true }); } catch { } }); }
                            break;
                        case "speakPointer":
                            RunOnUi(() =>
                            {
                                // Clear any leftover command-hover pointer in every terminal view.
                                try { termWeb.CoreWebView2?.ExecuteScriptAsync("window.clearCmdHover && window.clearCmdHover()"); } catch { }
                                foreach (var o in _extraTerms)
                                    try { o.View.CoreWebView2?.ExecuteScriptAsync("window.clearCmdHover && window.clearCmdHover()"); } catch { }
                            });
                            break;
                        case "codeterm_ready":
                            RunOnUi(StartCodePty);
                            break;
                        case "codeterm_in":
                            {
                                string inData = r.TryGetProperty("data", out var cin) ? cin.GetString() : null;
                                // Keystrokes go straight to the code PTY, without RunOnUi. Input
                                // that arrives before the PTY exists is dropped.
                                if (inData != null && _codePty != null) _codePty.Write(inData);
                                break;
                            }
                        case "codeterm_resize":
                            {
                                // A missing size defaults to 80×25. The values are cast to short
                                // and stored first, so the fields hold the latest size whichever
                                // branch runs next. If no PTY exists yet, a resize message starts
                                // one.
                                _codeCols = (short)(r.TryGetProperty("cols", out var cc) ? cc.GetInt32() : 80);
                                _codeRows = (short)(r.TryGetProperty("rows", out var cr) ? cr.GetInt32() : 25);
                                if (_codePty != null) _codePty.Resize(_codeCols, _codeRows); else RunOnUi(StartCodePty);
                                break;
                            }
                        case "fileOpen":
                            {
                                string p = r.TryGetProperty("path", out var fop) ? fop.GetString() : null;
                                // The single path is wrapped in an array to reuse the multi-path
                                // opener.
                                if (!string.IsNullOrEmpty(p)) RunOnUi(() => OpenFilesInCodeTerm(new[] { p }));
                                break;
                            }
                        case "fileContent":
                            {
                                string p = r.TryGetProperty("path", out var fcp) ? fcp.GetString() : null;
                                if (!string.IsNullOrEmpty(p)) RunOnUi(() => ReadFileContents(new[] { p }));
                                break;
                            }
                        case "coderun":
                            {
                                string rc = r.TryGetProperty("code", out var rcv) ? rcv.GetString() : null;
                                if (!string.IsNullOrEmpty(rc)) RunOnUi(() => RunCode(rc));
                                break;
                            }
                        case "copy":
                            {
                                string txt = r.TryGetProperty("text", out var cpv) ? cpv.GetString() : null;
                                // A null text is ignored, but an empty string is still copied.
                                // Clipboard failures are swallowed.
                                if (txt != null) RunOnUi(() => { try { System.Windows.Clipboard.SetText(txt); } catch { } });
                                break;
                            }
                        case "uiReady":
                            RunOnUi(() =>
                            {
                                PushVersion();
                                // The host font is pushed only when it has a value and that value
                                // is positive.
                                if (HostFontPx.HasValue) {
                                    if (HostFontPx.Value > 0) PushToPageAsync("window.hostFont", HostFontPx.Value.ToString());
                                }
                                // The page learns whether it is embedded in the IDE ("vs") or
                                // running standalone.
                                PushToPageAsync("window.setHostKind", IsVisualStudioHost ? "vs" : "standalone");
                                // Reflect SMTP credentials the moment the page is ready, so the bug-report
                                // screen shows 'Send now' vs 'Save mail to project folder' on first open.
                                if (web?.CoreWebView2 != null)
                                    _ = web.CoreWebView2.ExecuteScriptAsync("window.setMailConfigured && window.setMailConfigured(" + (LoadSmtpConfig() != null ? "true" : "false") + ")");
                                // Re-arm any session tab that had Listen Mode on when we last quit.
                                foreach (var p in _sessSettings)
                                    if (p.Value.listenOverride) PushSessionAutoSwitch(p.Key);
                            });
                            break;
                    }
                }
            }
            catch { }
        }

        // The mic button: Windows dictation, or Claude's own voice input in the active terminal.
        void SetMic(bool on)
        {
            // Off stops both: the method may have changed while the mic was on.
            if (!on) { StopStt(); StopSttClaude(); }
            else if (_cfgSttMethod == "claude") StartSttClaude(); else StartStt();
        }

        /// <summary>
        /// Only the tab named "code" shows the code terminal. Any other name, including null,
        /// passes false.
        /// </summary>
        void OnTabSelected(string name) => ShowCodeTerminal(name == "code");

        /// <summary>
        /// The speaking badge is updated for every change, including an empty sid. A switch happens
        /// only for a non-empty sid that SwitchToSpeakerFor approves.
        /// </summary>
        void OnSpeakingChanged(string sid)
        {
            SetSpeakingBadge(sid);
            if (string.IsNullOrEmpty(sid) || !SwitchToSpeakerFor(sid)) return;
            // Unsent text in the Speak composer holds the switch until the draft is gone (speakDraft).
            if (_speakHasDraft) _deferredSwitchSid = sid; else SwitchToTrackedSession(sid);
        }

        void SwitchToTrackedSession(string sid)
        {
            // Clearing the pending sid here means a draft that clears later will not repeat a
            // switch that has already been made.
            _deferredSwitchSid = "";
            SelectSessionTab(sid);
        }

        // Types /model into every running terminal that has no model of its own.
        async Task ApplyModelAsync(string model)
        {
            // The list holds the main PTY only when the main terminal has no model override. Extra
            // terminals are included only when they have a PTY, are not update terminals, and have
            // no model of their own.
            var ptys = new System.Collections.Generic.List<ConPtySession>();
            if (_pty != null && string.IsNullOrEmpty(_mainModelOverride)) ptys.Add(_pty);
            foreach (var t in _extraTerms) if (t.Pty != null && !t.IsUpdate && string.IsNullOrEmpty(t.Model)) ptys.Add(t.Pty);
            foreach (var p in ptys)
            {
                // Each terminal gets Esc, then a 120 ms pause, then the /model line with a
                // carriage return. Terminals are handled one after another, so three terminals
                // take about 360 ms. A failure on one terminal is swallowed and the loop moves on.
                try { p.Write(Esc.ToString()); await Task.Delay(120); p.Write("/model " + model + "\r"); } catch { }
            }
        }

        // The work folder decides the custom commands; the main terminal starts (or restarts) on this
        // config, unless the user closed it.
        Task ApplyClaudeConfigLayoutAsync(bool restart)
        {
            // The custom-command menus are refreshed even when the main tab is closed.
            PushCmdMenuAll();
            if (_mainTabClosed) return Task.CompletedTask;
            // A restart happens only if a main PTY already exists. Otherwise MaybeStartPty decides
            // whether to start one. The work is synchronous, and a completed task is returned.
            if (restart && _pty != null) RestartPty(); else MaybeStartPty();
            return Task.CompletedTask;
        }

        void OpenFilesInCodeTerm(string[] paths)
        {
            foreach (var p in paths)
            {
                // Each path is routed by the setting. "vscode" runs `code "<path>"` through
                // RunCode. "ide" uses the host's OpenInHostEditor handler when one is set. Any
                // other setting, or "ide" with no handler, opens a file tab.
                if (_cfgOpenFilesIn == "vscode") RunCode("code \"" + p + "\"");
                else if (_cfgOpenFilesIn == "ide" && OpenInHostEditor != null) OpenInHostEditor(p);
                else _ = AddFileTabAsync(p);
            }
        }

        // Answers the page's fileContent: an image as a data: URL, any other file as text.
        void ReadFileContents(string[] paths)
        {
            foreach (var p in paths)
            {
                // Missing files are skipped without any reply to the page.
                if (!File.Exists(p)) continue;
                bool image = IsImageFile(p);
                // An image is read whole and encoded as base64 into a data URL with its MIME type.
                // Any other file is sent as its full text.
                string content = image ? "data:" + ImageMime(p) + ";base64," + Convert.ToBase64String(File.ReadAllBytes(p)) : File.ReadAllText(p);
                // The reply is serialized with JsonSerializer so that the path and content are
                // escaped as a valid script literal before being passed to window.fileContent.
                string js = JsonSerializer.Serialize(new { path = p, content, lang = LangFromExt(p), image });
                if (web?.CoreWebView2 != null)
                    web.CoreWebView2.ExecuteScriptAsync("window.fileContent && window.fileContent(" + js + ")");
            }
        }
    }
}
