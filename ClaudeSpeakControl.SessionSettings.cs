/*
 * Manages the per-terminal session state of the control: the header bar with its mute badge, the
 * saved lists of muted and open sessions, and per-session setting overrides stored as JSON files
 * under local application data. Settings menus in a web view send their submitted JSON to the
 * HandleSess and HandleNewSession methods. Those methods change entries in _sessSettings through
 * GetOrCreateSess, save the file, and push effective values back to the web view with
 * ExecuteScriptAsync inside RunOnUi. OpenSessionSettings works the other way, building a snapshot
 * in which each field falls back to its global _cfg value while its override flag is off. Saved
 * values only reach the lookups and ApplyPersisted methods after LoadSessSettings and
 * LoadMutedSessions have filled the in-memory collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Forms = System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ClaudeSpeak {
    public partial class ClaudeSpeakControl : UserControl {
        // Terminal header: optional gear, mute badge, name and optional close button.
        private UIElement MakeTerminalHeader(string name, Func<string> sidOf, Func<bool> getMuted, Action<bool> setMuted, Action? onClose, out TextBlock badge, Action? onGear = null, Action<TextBlock>? nameBlockOut = null, Action<TextBlock>? gearBlockOut = null) {
            // Builds the header left to right: the gear (only when onGear is given), the mute
            // badge, the name, and the close button (only when onClose is given). The badge is
            // returned through the out parameter, and the name and gear blocks through the
            // callbacks, so later code can restyle or rename them in place.
            var bar = new StackPanel { Orientation = Orientation.Horizontal };
            if (onGear != null) {
                var gear = new TextBlock { Text = "⚙", FontSize = 13, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, Foreground = Brushes.Gray, ToolTip = "Settings for this session" };
                if (gearBlockOut != null) gearBlockOut(gear);
                // Marking the event handled stops the routed mouse-up from bubbling on to elements
                // that contain the header.
                gear.MouseLeftButtonUp += (s, e) => { e.Handled = true; onGear(); };
                bar.Children.Add(gear);
            }
            var b = new TextBlock { FontSize = 13, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand, ToolTip = "Mute / unmute this session's audio" };
            // The badge starts in its idle form, with the muted state read through getMuted at
            // creation time.
            ApplyBadge(b, getMuted(), false);
            b.MouseLeftButtonUp += (s, e) => {
                e.Handled = true;
                // The flag is read fresh through getMuted on each click rather than captured, so a
                // flag set elsewhere, for example by ApplyPersistedMute, toggles correctly.
                bool m = !getMuted();
                setMuted(m);
                ApplyBadge(b, m, false);
                // Persist across app restarts (keyed by session id) + apply live now.
                string sidNow = sidOf();
                if (!string.IsNullOrEmpty(sidNow)) {
                    if (m) _mutedSessions.Add(sidNow); else _mutedSessions.Remove(sidNow);
                    SaveMutedSessions();
                    PushSessionMute(sidNow, m);
                }
            };
            bar.Children.Add(b); badge = b;
            var nb = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, FontSize = 13, MaxWidth = 160, TextTrimming = TextTrimming.CharacterEllipsis };
            // The tooltip is bound to the block's own Text, so it shows the full name when
            // MaxWidth trims it with an ellipsis, and it follows later renames made through the
            // stored block reference.
            nb.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("Text") { Source = nb });
            bar.Children.Add(nb);
            if (nameBlockOut != null) nameBlockOut(nb);
            if (onClose != null) {
                var close = new Button { Content = "×", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(3, 0, 3, 0), FontSize = 13, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Foreground = Brushes.White, Cursor = Cursors.Hand, FontWeight = FontWeights.Bold };
                // onClose runs only when the user answers Yes; No leaves the session running.
                close.Click += (s, e) => { if (MessageBox.Show("Close this session? The running Claude session will end.", "Close Session", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) onClose(); };
                bar.Children.Add(close);
            }
            return bar;
        }
        // Muted: red icon-font glyph.
        // Unmuted: emoji speaker — 🔊 = speaking, 🔉 = idle.
        static void ApplyBadge(TextBlock b, bool muted, bool speaking) {
            // A muted badge always shows the red glyph and ignores speaking. Only unmuted badges
            // switch between blue for speaking and gray for idle.
            if (muted) { b.FontFamily = BadgeIconFont; b.Text = "\uE74F"; b.Foreground = Brushes.Red; }
            else { b.FontFamily = BadgeEmojiFont; b.Text = speaking ? "🔊" : "🔉"; b.Foreground = speaking ? Brushes.DeepSkyBlue : Brushes.Gray; }
        }
        // Only the terminal whose session is speaking gets the filled badge;
        // everyone else shows idle.
        void SetSpeakingBadge(string speakingSid) {
            // Every call repaints the main badge and each extra tab's badge. Passing an empty
            // speakingSid therefore sets all of them to idle.
            UpdateBadge(_mainBadge, _sessionId, speakingSid, _mainMuted);
            foreach (var info in _extraTerms) UpdateBadge(info.Badge, info.SessionId, speakingSid, info.Muted);
        }
        static void UpdateBadge(TextBlock? b, string termSid, string speakingSid, bool muted) {
            if (b == null) return;
            // The empty check matters: a terminal with no id ("") would otherwise equal an empty
            // speakingSid and show as speaking. Example: with speakingSid "abc", only the terminal
            // whose id is "abc" gets the filled badge.
            bool speaking = !string.IsNullOrEmpty(speakingSid) && termSid == speakingSid;
            ApplyBadge(b, muted, speaking);
        }

        // ── per-session mute persistence + push ──
        // Push a session's muted state to the web view.
        void PushSessionMute(string sid, bool muted) {
            // The id is serialized as a JSON string literal, so quotes in it can't break the
            // script. The && guard turns the call into a no-op if the page hasn't defined the
            // function yet. The push always goes to the main web view, whichever terminal the
            // session belongs to.
            RunOnUi(() => { if (web?.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync($"window.setSessionMute && window.setSessionMute({JsonSerializer.Serialize(sid)},{(muted ? "true" : "false")})"); });
        }
        static string MutedSessionsPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeSpeak", "muted-sessions.txt");
        /// <summary>
        /// Writes one session id per line and replaces the whole file with the current set. Any I/O
        /// error is ignored, which leaves the earlier file content in place.
        /// </summary>
        void SaveMutedSessions() { try { Directory.CreateDirectory(Path.GetDirectoryName(MutedSessionsPath())!); File.WriteAllLines(MutedSessionsPath(), _mutedSessions); } catch { } }
        /// <summary>
        /// Blank lines are skipped and ids are trimmed. Loaded ids are added to what is already in
        /// the collection rather than replacing it, and a missing file leaves the collection
        /// untouched.
        /// </summary>
        void LoadMutedSessions() { try { if (File.Exists(MutedSessionsPath())) foreach (var sid in File.ReadAllLines(MutedSessionsPath())) if (!string.IsNullOrWhiteSpace(sid)) _mutedSessions.Add(sid.Trim()); } catch { } }
        // Restore a terminal's persisted mute: flag, badge and web.
        void ApplyPersistedMute(TermInfo info) {
            // This can only turn mute on: an id that is not in the saved set leaves info.Muted as
            // it is. The badge is drawn with an empty speaking id, which is fine because the muted
            // glyph ignores speaking.
            if (string.IsNullOrEmpty(info.SessionId) || !_mutedSessions.Contains(info.SessionId)) return;
            info.Muted = true;
            RunOnUi(() => UpdateBadge(info.Badge, info.SessionId, "", true));
            PushSessionMute(info.SessionId, true);
        }
        /// <summary>
        /// Same steps as ApplyPersistedMute, but using the main terminal's id, flag and badge
        /// fields.
        /// </summary>
        void ApplyPersistedMuteMain() {
            if (string.IsNullOrEmpty(_sessionId) || !_mutedSessions.Contains(_sessionId)) return;
            _mainMuted = true;
            RunOnUi(() => UpdateBadge(_mainBadge, _sessionId, "", true));
            PushSessionMute(_sessionId, true);
        }

        // ── open-session persistence + auto-load ──
        static string OpenSessionsPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeSpeak", "open-sessions.json");
        // Saved set = the extra tabs only.
        void SaveOpenSessions() {
            try {
                // The tab list is read inside RunOnUi, which hands back the list, while the file
                // write happens on the calling thread. The main terminal is never included, and
                // tabs still waiting for a session id are left out.
                var arr = RunOnUi(() => {
                    var list = new List<OpenSess>();
                    foreach (var t in _extraTerms)
                        if (!string.IsNullOrEmpty(t.SessionId)) list.Add(new OpenSess { name = t.Name, sid = t.SessionId, workDir = t.WorkDir });
                    return list;
                });
                Directory.CreateDirectory(Path.GetDirectoryName(OpenSessionsPath())!);
                File.WriteAllText(OpenSessionsPath(), JsonSerializer.Serialize(arr));
            } catch { }
        }
        List<OpenSess> LoadOpenSessions() {
            // Returns an empty list for a missing file, a JSON null, or any read or parse error,
            // so callers can iterate without checks.
            try { if (File.Exists(OpenSessionsPath())) return JsonSerializer.Deserialize<List<OpenSess>>(File.ReadAllText(OpenSessionsPath())) ?? new(); } catch { }
            return new();
        }
        // Relaunch saved extra sessions as tabs (skipping the main one). Runs once per
        // control instance.
        void AutoLoadSessionsAtStartup() {
            // The done flag is set before anything is loaded, so a second call does nothing even
            // if the first one throws later. Turning off the global auto-load setting skips the
            // restore entirely.
            if (_autoLoadDone || !_cfgAutoLoad) return;
            _autoLoadDone = true;
            var saved = LoadOpenSessions();
            RunOnUi(() => {
                foreach (var s in saved) {
                    // Example: saved entries {sid "A", name "Work"} and {sid "B"} with _sessionId
                    // "A". The main terminal is renamed to "Work", and a tab for "B" opens unless
                    // it is already loaded.
                    if (!string.IsNullOrEmpty(s.sid) && s.sid == _sessionId) {
                        // The saved entry for the main session only refreshes its display
                        // name; loading it as another tab would fork it.
                        if (!string.IsNullOrWhiteSpace(s.name)) {
                            _mainTermName = s.name!;
                            if (_mainNameBlock != null) _mainNameBlock.Text = s.name;
                        }
                        continue;
                    }
                    // Ids that are already loaded are skipped, so a tab opened by other means
                    // isn't duplicated. A restored tab gets its saved name, id and folder.
                    if (!IsSessionLoaded(s.sid)) AddTerminalTab(s.name, s.sid, s.workDir, "", "", false, false, null);
                }
            });
        }

        // ── per-session setting overrides ──
        static string SessSettingsPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeSpeak", "session-settings.json");
        /// <summary>
        /// A missing file, a parse error, or any other failure keeps whatever _sessSettings already
        /// held.
        /// </summary>
        void LoadSessSettings() { try { if (File.Exists(SessSettingsPath())) _sessSettings = JsonSerializer.Deserialize<Dictionary<string, SessSet>>(File.ReadAllText(SessSettingsPath())) ?? new(StringComparer.OrdinalIgnoreCase); } catch { }
            // One-time migration, stamp-gated so it can never loop: clear every saved
            // override flag so new sessions no longer inherit a terminal's bindings.
            try {
                // Only the stamp file's existence is checked; its content is never read. If
                // writing the stamp fails, the flags are cleared again on the next load.
                string stamp = Path.Combine(Path.GetDirectoryName(SessSettingsPath())!, "grouped-reset.v1");
                if (!File.Exists(stamp)) {
                    // Only the two override flags are cleared. The stored values stay in the file
                    // but are not used while their flags are off.
                    foreach (var v in _sessSettings.Values) { v.claudeOverride = false; v.listenOverride = false; }
                    SaveSessSettings();
                    Directory.CreateDirectory(Path.GetDirectoryName(stamp)!);
                    File.WriteAllText(stamp, "done");
                }
            } catch { }
        }
        void SaveSessSettings() { try { Directory.CreateDirectory(Path.GetDirectoryName(SessSettingsPath())!); File.WriteAllText(SessSettingsPath(), JsonSerializer.Serialize(_sessSettings)); } catch { } }
        /// <summary>
        /// Example: sid "X" with listenOverride on and playInter false gives false even when the
        /// global setting is true. With no entry, an empty sid, or the override off, the global
        /// value is returned. SwitchToSpeakerFor below follows the same rule.
        /// </summary>
        bool PlayIntermediateFor(string sid) => (!string.IsNullOrEmpty(sid) && _sessSettings.TryGetValue(sid, out var s) && s.listenOverride) ? s.playInter : _cfgPlayIntermediate;
        bool SwitchToSpeakerFor(string sid) => (!string.IsNullOrEmpty(sid) && _sessSettings.TryGetValue(sid, out var s) && s.listenOverride) ? s.switchToSpeaker : _cfgSwitchToSpeaker;

        void OpenSessionSettings(WebView2CompositionControl view, string sid, bool isMain, TermInfo? info = null, double leftPx = 0, bool createMode = false, string suggestedName = "") {
            if (view?.CoreWebView2 == null) return;
            // A null sid is looked up as "". In create mode any hit is discarded, so every field
            // shows the global value.
            _sessSettings.TryGetValue(sid ?? "", out var v); if (createMode) v = null;
            // The terminal counts as collapsed when it has its own menu object, and in that case
            // applyAll is reported false.
            bool isCollapsed = isMain ? _mainMenu != null : (info?.Menu != null);
            // Listen-gated fields below show the saved value only while this flag is on.
            // switchDelay also needs a saved value of 0 or more, because -1 means unset, and
            // hlColor needs a non-empty saved value. The style fields bg, fg, font and size show
            // empty or 0 when the Claude override is off, rather than a global value.
            bool listenOv = v?.listenOverride ?? false;
            // createMode: no saved overrides are used, so the fields show the global values.
            var env = new {
                createMode = createMode,
                suggestedName = suggestedName,
                sid = sid ?? "", left = (int)Math.Round(leftPx),
                name = StripClaudePrefix(isMain ? _mainTermName : (info?.Name ?? "")),
                voices = _voiceListJson,
                // Per-session switches fall back to GLOBAL values/defaults when the session has no
                // saved overrides, so the menu always opens with concrete, reflective settings.
                claudeOverride = v?.claudeOverride ?? false,
                termType = (v?.claudeOverride ?? false) ? (v?.termType ?? "") : _cfgTermType,
                termDefault = _cfgTermType,
                model = (v?.claudeOverride ?? false) ? (v?.model ?? "") : _cfgModel,
                modelDefault = _cfgModel,
                workDir = (v?.claudeOverride ?? false) ? (v?.workDir ?? "") : (isMain ? _cfgWorkDir : (info?.WorkDir ?? _cfgWorkDir)),
                workDirDefault = _cfgWorkDir,
                resume = (v?.claudeOverride ?? false) ? (v?.resume ?? "") : _cfgSessionResume,
                resumeDefault = _cfgSessionResume,
                skipPerms = (v?.claudeOverride ?? false) ? (v?.skipPerms ?? false) : _cfgSkipPerms,
                autoLoad = (v?.claudeOverride ?? false) ? (v?.autoLoad ?? false) : _cfgAutoLoad,
                autoUpdate = (v?.claudeOverride ?? false) ? (v?.autoUpdate ?? false) : _cfgAutoUpdate,
                bg = (v?.claudeOverride ?? false) ? (v?.bg ?? "") : "",
                fg = (v?.claudeOverride ?? false) ? (v?.fg ?? "") : "",
                font = (v?.claudeOverride ?? false) ? (v?.font ?? "") : "",
                size = (v?.claudeOverride ?? false) ? (v?.size ?? 0) : 0,
                listenOverride = listenOv,
                lsnEnable = listenOv ? (v?.lsnEnable ?? true) : _cfgLsnEnable,
                lsnEnableDefault = _cfgLsnEnable,
                voice = listenOv ? (v?.voice ?? "") : _cfgVoice,
                voiceDefault = _cfgVoice,
                highlight = listenOv ? (v?.highlight ?? true) : _cfgHighlight,
                highlightDefault = _cfgHighlight,
                hlColor = listenOv && !string.IsNullOrEmpty(v?.hlColor) ? v!.hlColor : _cfgHlColor,
                hlColorDefault = _cfgHlColor,
                // Display settings follow the listen-override flag, like highlight/hlColor above.
                autoSwitch = listenOv ? (v?.autoSwitchToSpeak ?? false) : _cfgAutoSwitch,
                autoSwitchDefault = _cfgAutoSwitch,
                switchDelay = listenOv && (v?.switchDelay ?? -1) >= 0 ? v!.switchDelay : _cfgSwitchDelay,
                switchDelayDefault = _cfgSwitchDelay,
                switchToSpeaker = listenOv ? (v?.switchToSpeaker ?? false) : _cfgSwitchToSpeaker,
                switchToSpeakerDefault = _cfgSwitchToSpeaker,
                // Same rule for the announce-on-switch setting.
                playInter = listenOv ? (v?.playInter ?? false) : _cfgPlayIntermediate,
                playInterDefault = _cfgPlayIntermediate,
                // Apply-to-all is only reported for a terminal without its own menu state.
                applyAll = !isCollapsed && _menuApplyAll
            };
            // The anonymous object's member names become the JSON keys the page reads.
            string j = JsonSerializer.Serialize(env);
            // The JSON object is embedded directly as the function's argument, and the && guard
            // skips the call when the page lacks the function.
            view.CoreWebView2.ExecuteScriptAsync($"window.openSessionSettings && window.openSessionSettings({j})");
        }
        /// <summary>
        /// Creates and stores a default entry for an id on first use, so callers always mutate a
        /// stored entry in place before saving.
        /// </summary>
        SessSet GetOrCreateSess(string sid) { if (!_sessSettings.TryGetValue(sid, out var v)) { v = new SessSet(); _sessSettings[sid] = v; } return v; }

        // Apply a session's own terminal text style right away, falling back to the
        // last app-wide style.
        void ApplySessionStyle(WebView2CompositionControl view, string sid) {
            if (view?.CoreWebView2 == null) return;
            string js;
            // The session's own style is used only when the Claude override is on and at least one
            // of bg, fg, font or size is set. Otherwise the last app-wide style is sent. If there
            // is neither, nothing is sent and the view keeps its current style. bg is sent under
            // the key mode, and a size of 0 is sent as "".
            if (!string.IsNullOrEmpty(sid) && _sessSettings.TryGetValue(sid, out var v) && v.claudeOverride && (!string.IsNullOrEmpty(v.bg) || !string.IsNullOrEmpty(v.fg) || !string.IsNullOrEmpty(v.font) || v.size > 0)) {
                string overrideJson = JsonSerializer.Serialize(new {
                    mode = v.bg, fg = v.fg, font = v.font,
                    size = v.size > 0 ? v.size.ToString() : ""
                });
                js = $"window.termStyle && window.termStyle({overrideJson})";
            }
            else if (_lastTermStyle != null) js = $"window.termStyle && window.termStyle({JsonSerializer.Serialize(_lastTermStyle)})";
            else return;
            view.CoreWebView2.ExecuteScriptAsync(js);
        }

        void HandleSessClaude(JsonElement root, string sid, bool isMain, TermInfo? info) {
            // EffTT and EffMod map an empty value to the global one, so "" and a value equal to
            // the global compare as equal. Example: with global model "m1", a running override of
            // "" and a submitted "m1" do not cause a relaunch.
            string EffTT(string t) => string.IsNullOrEmpty(t) ? _cfgTermType : t;
            string EffMod(string m) => string.IsNullOrEmpty(m) ? _cfgModel : m;
            string Str(JsonElement r, string k) => r.TryGetProperty(k, out var je) && je.ValueKind == JsonValueKind.String ? (je.GetString() ?? "") : "";
            // Bool accepts only a literal JSON true, so a missing value, false or the string
            // "true" all read as false. Int returns its default for a non-number or a value
            // outside the int range.
            bool Bool(JsonElement r, string k) => r.TryGetProperty(k, out var je) && je.ValueKind == JsonValueKind.True;
            int Int(JsonElement r, string k, int def = 0) => r.TryGetProperty(k, out var je) && je.ValueKind == JsonValueKind.Number && je.TryGetInt32(out int iv) ? iv : def;
            bool ov = root.TryGetProperty("override", out var o) && o.GetBoolean();
            string termType = Str(root, "termType"), model = Str(root, "model"), resume = Str(root, "resume");
            string workDir = Str(root, "workDir");
            bool sp = Bool(root, "skipPerms"), al = Bool(root, "autoLoad"), au = Bool(root, "autoUpdate");
            string bg = Str(root, "bg"), fg = Str(root, "fg"), font = Str(root, "font");
            int size = Int(root, "size");
            // With an empty sid nothing is saved, but the effective values below still apply to
            // the running terminal.
            if (!string.IsNullOrEmpty(sid)) {
                var v = GetOrCreateSess(sid);
                v.claudeOverride = ov; v.termType = termType; v.model = model; v.resume = resume;
                v.workDir = workDir; v.skipPerms = sp; v.autoLoad = al; v.autoUpdate = au;
                v.bg = bg; v.fg = fg; v.font = font; v.size = size;
                SaveSessSettings();
            }
            // Effective values: override ON uses the submitted fields, OFF falls back to
            // the defaults.
            string eTermType = ov ? termType : "";
            string eModel = ov ? model : "";
            string eWorkDir = ov ? workDir : "";
            bool eSkipPerms = ov ? sp : _cfgSkipPerms;
            bool relaunch;
            if (isMain) {
                // Restart the CURRENT terminal only when an effective terminal setting changed
                // (resolved effective values — override OFF counts as a change when it
                // differs from the globals the terminal is running on). Saving a settings
                // menu that changed nothing effective must not kill the running session.
                relaunch = !string.Equals(EffTT(_mainTermOverride), EffTT(eTermType), StringComparison.Ordinal)
                        || !string.Equals(EffMod(_mainModelOverride), EffMod(eModel), StringComparison.Ordinal);
                _mainTermOverride = eTermType; _mainModelOverride = eModel;
            } else if (info != null) {
                // An override that is off or has an empty folder keeps the tab's current working
                // folder.
                var appliedDir = !string.IsNullOrEmpty(eWorkDir) ? eWorkDir : (info.WorkDir ?? "");
                // SkipPermsSet records whether the tab's SkipPerms came from an override; when it
                // didn't, the tab is compared as running on the global flag.
                bool appliedSp = info.SkipPermsSet ? info.SkipPerms : _cfgSkipPerms;
                relaunch = !string.Equals(EffTT(info.TermType), EffTT(eTermType), StringComparison.Ordinal)
                        || !string.Equals(EffMod(info.Model), EffMod(eModel), StringComparison.Ordinal)
                        || appliedSp != eSkipPerms
                        || !string.Equals(info.WorkDir ?? "", appliedDir, StringComparison.OrdinalIgnoreCase);
                info.TermType = eTermType; info.Model = eModel;
                // SkipPerms stores the submitted value even when the override is off. SkipPermsSet
                // false makes the next comparison use the global flag instead.
                info.SkipPermsSet = ov; info.SkipPerms = sp; info.WorkDir = appliedDir;
            } else relaunch = false;
            RunOnUi(() => {
                // relaunch is decided before RunOnUi is called; the UI step only acts on that
                // decision.
                if (!relaunch) return;
                if (isMain) { RelaunchMain(); return; }
                if (info != null) RelaunchExtra(info);
            });
        }
        void HandleSessListen(JsonElement root, string sid) {
            if (string.IsNullOrEmpty(sid)) return;
            bool ov = root.TryGetProperty("override", out var o) && o.GetBoolean();
            var v = GetOrCreateSess(sid);
            v.listenOverride = ov;
            // lsnEnable and highlight default to true, and only an explicit false turns them off.
            // A missing voice or hlColor is stored as "".
            v.lsnEnable = !(root.TryGetProperty("lsnEnable", out var le) && !le.GetBoolean());
            v.voice = root.TryGetProperty("voice", out var ve) ? (ve.GetString() ?? "") : "";
            v.highlight = !(root.TryGetProperty("highlight", out var hv) && !hv.GetBoolean());
            v.hlColor = root.TryGetProperty("hlColor", out var hc) ? (hc.GetString() ?? "") : "";
            // Display settings come from the same listen panel.
            v.autoSwitchToSpeak = root.TryGetProperty("autoSwitchToSpeak", out var asw) && asw.GetBoolean();
            // A missing or non-integer delay is stored as -1, which OpenSessionSettings treats as
            // unset.
            v.switchDelay = root.TryGetProperty("switchDelay", out var sd) && sd.TryGetInt32(out int sdv) ? sdv : -1;
            v.switchToSpeaker = root.TryGetProperty("switchToSpeaker", out var ss) && ss.GetBoolean();
            v.playInter = root.TryGetProperty("playInter", out var pi) && pi.GetBoolean();
            // The playInter override follows the listen-override flag.
            v.playInterSet = ov;
            // So does the display override.
            v.autoSwitchSet = ov;
            SaveSessSettings();
            // Push the display override and the voice to the web view.
            PushSessionAutoSwitch(sid);
            // While the override is off the voice is sent as "", even though the stored voice
            // stays saved.
            RunOnUi(() => { if (web?.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync($"window.setSessionVoice && window.setSessionVoice({JsonSerializer.Serialize(sid)},{JsonSerializer.Serialize(ov ? v.voice : "")})"); });
        }
        void HandleSessRestart(bool isMain, TermInfo? info) => RunOnUi(() => {
            // The main terminal goes through RestartPty, while an extra tab is relaunched with
            // RelaunchExtra.
            if (isMain) RestartPty();
            else if (info != null) RelaunchExtra(info);
        });
        void HandleSessLogin(bool isMain, TermInfo? info) {
            var pty = isMain ? _pty : info?.Pty;
            // Types "/login" followed by Enter into the terminal's pty. Nothing happens when the
            // terminal has no pty.
            RunOnUi(() => { pty?.Write("/login\r"); });
        }
        void HandleNewSession(JsonElement root) {
            string Str(JsonElement r, string k) => r.TryGetProperty(k, out var je) && je.ValueKind == JsonValueKind.String ? (je.GetString() ?? "") : "";
            bool Bool(JsonElement r, string k) => r.TryGetProperty(k, out var je) && je.ValueKind == JsonValueKind.True;
            int Int(JsonElement r, string k, int def = 0) => r.TryGetProperty(k, out var je) && je.ValueKind == JsonValueKind.Number && je.TryGetInt32(out int iv) ? iv : def;
            // A missing name stays null for CreateNewSession, while the pending settings store it
            // trimmed, or "" when it is null.
            string? sname = root.TryGetProperty("name", out var n) ? n.GetString() : null;
            string sdir = root.TryGetProperty("workDir", out var d) ? (d.GetString() ?? "") : "";
            string sTermType = root.TryGetProperty("termType", out var tt) ? (tt.GetString() ?? "") : "";
            string sModel = root.TryGetProperty("model", out var mm) ? (mm.GetString() ?? "") : "";
            SessSet? pend = null; bool applyOv = false, newSk = false;
            // Without hasOverrides, pend stays null and applyOv false, so the type and model read
            // above are replaced by "" in CreateNewSession.
            if (root.TryGetProperty("hasOverrides", out var ho) && ho.GetBoolean()) {
                bool cOv = Bool(root, "claudeOverride"), lOv = Bool(root, "listenOverride");
                pend = new SessSet {
                    claudeOverride = cOv, listenOverride = lOv,
                    termType = Str(root, "termType"), model = Str(root, "model"), resume = Str(root, "resume"),
                    workDir = sdir, skipPerms = Bool(root, "skipPerms"), autoLoad = Bool(root, "autoLoad"), autoUpdate = Bool(root, "autoUpdate"),
                    bg = Str(root, "bg"), fg = Str(root, "fg"), font = Str(root, "font"), size = Int(root, "size", 0),
                    lsnEnable = !(root.TryGetProperty("lsnEnable", out var le) && !le.GetBoolean()), voice = Str(root, "voice"),
                    highlight = !(root.TryGetProperty("highlight", out var hv) && !hv.GetBoolean()), hlColor = Str(root, "hlColor"),
                    autoSwitchToSpeak = Bool(root, "autoSwitchToSpeak"), switchDelay = Int(root, "switchDelay", -1),
                    switchToSpeaker = Bool(root, "switchToSpeaker"), playInter = Bool(root, "playInter"),
                    // The playInter/autoSwitch overrides follow the listen override.
                    playInterSet = lOv, autoSwitchSet = lOv,
                    name = (sname ?? "").Trim()
                };
                // Example: claudeOverride true with skipPerms true gives the tab its own type and
                // model plus the skip-permissions argument. With claudeOverride false, the tab
                // follows the globals and gets no extra argument.
                if (cOv) { sTermType = pend.termType; sModel = pend.model; applyOv = true; newSk = pend.skipPerms; }
                else { sTermType = ""; sModel = ""; }  // Claude inherited → terminal follows globals
            }
            // The skip flag travels as an argument string, which CreateNewSession turns back into
            // a bool by comparing it with the same literal.
            RunOnUi(() => CreateNewSession(sname, sTermType, sModel, newSk ? "--dangerously-skip-permissions" : null, sdir, pend, applyOv));
        }
        // A new session tab; EnsureSession applies pending once its session id arrives.
        void CreateNewSession(string name, string termType, string model, string extraArgs, string workDir, SessSet pending, bool applyOverride) {
            // The tab is added with an empty session id, and pending carries the overrides until
            // the id is known.
            AddRecentFolder(workDir);
            // Without its own Claude settings the tab follows the global terminal type and model.
            AddTerminalTab(name, "", workDir, applyOverride ? termType : "", applyOverride ? model : "", applyOverride, extraArgs == "--dangerously-skip-permissions", pending);
        }
        /// <summary>
        /// Runs once the pending entry is stored under the new id. It always pushes the auto-switch
        /// state, but pushes the voice only while the listen override is on.
        /// </summary>
        void FlushNewSessionOverrides(string sid) {
            if (!_sessSettings.TryGetValue(sid, out var v)) return;
            PushSessionAutoSwitch(sid);
            if (v.listenOverride) RunOnUi(() => { if (web?.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync($"window.setSessionVoice && window.setSessionVoice({JsonSerializer.Serialize(sid)},{JsonSerializer.Serialize(v.voice)})"); });
        }
        void PushSessionAutoSwitch(string sid) {
            if (string.IsNullOrEmpty(sid) || !_sessSettings.TryGetValue(sid, out var v)) return;
            // Sends the override flag first and the auto-switch value second, as JSON true or
            // false literals.
            RunOnUi(() => { if (web?.CoreWebView2 != null) web.CoreWebView2.ExecuteScriptAsync($"window.setSessionAutoSwitch && window.setSessionAutoSwitch({JsonSerializer.Serialize(sid)},{(v.listenOverride ? "true" : "false")},{(v.autoSwitchToSpeak ? "true" : "false")})"); });
        }
        // Strip a leading "Claude - " prefix from a session name.
        static string StripClaudePrefix(string name) {
            if (string.IsNullOrEmpty(name)) return "";
            const string prefix = "Claude - ";
            // Example: "claude - Work" becomes "Work" because the match ignores case, while "Work"
            // is returned unchanged.
            return name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? name.Substring(prefix.Length) : name;
        }
        void HandleSessRename(JsonElement root, bool isMain, TermInfo? info) {
            string name = root.TryGetProperty("name", out var n) ? (n.GetString() ?? "").Trim() : "";
            // A missing or blank name leaves everything as it was.
            if (string.IsNullOrWhiteSpace(name)) return;
            // The session the rename was invoked on.
            string sid = isMain ? _sessionId : (info?.SessionId ?? "");
            RunOnUi(() => {
                if (isMain) { _mainTermName = name; if (_mainNameBlock != null) _mainNameBlock.Text = name; }
                else if (info != null) { info.Name = name; if (info.NameBlock != null) info.NameBlock.Text = name; }
            });
            // Store the new name in the session settings and the ledger, then send it on.
            if (!string.IsNullOrEmpty(sid)) { GetOrCreateSess(sid).name = name; SaveSessSettings(); UpdateLedgerName(sid, name); }
            // Runs even without a sid, but SaveOpenSessions drops tabs that have no id anyway.
            SaveOpenSessions();
            var pty = isMain ? _pty : info?.Pty;
            // The values are copied into locals before SendRenameAsync is called. The main
            // terminal reports the global working folder, and an extra tab reports its own.
            string nm = name, csid = sid, wd = isMain ? _cfgWorkDir : (info?.WorkDir ?? "");
            SendRenameAsync(pty, nm, csid, wd);
        }
    }
}
