/*
 * Keeps the session drawer's data: a capped most-recent-first ledger of sessions opened here, a
 * recent-folders list, and per-session facts read from JSONL transcripts in the user's projects
 * folder (display name, model, last-used time, size, token totals). HandleSessionDrawerMsg takes
 * messages from the web view. Most of them end in PushSessionList, which builds one JSON payload
 * and passes it to window.setSessionsList in the active terminal view. A background pass then
 * scans token totals and sends each one through window.setSessionTokens. File and parse errors are
 * swallowed throughout, so callers get empty strings, zero, -1 or an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace ClaudeSpeak {
    public partial class ClaudeSpeakControl : UserControl {
        /// <summary>
        /// Renames a ledger entry in place, matching the sid case-insensitively, and rewrites the
        /// whole ledger file only when an entry matched; entry order is kept.
        /// </summary>
        private void UpdateLedgerName(string sid, string name) {
            try {
                var l = LoadSpeakLedger();
                var e = l.FirstOrDefault(x => string.Equals(x.sid, sid, StringComparison.OrdinalIgnoreCase));
                if (e != null) { e.name = name; System.IO.File.WriteAllText(SpeakLedgerPath(), JsonSerializer.Serialize(l)); }
            } catch { }
        }
        /// <summary>
        /// True only when the session has settings, its override flag is set, and at least one of
        /// bg, fg, font or a positive size is present; the flag alone with no values is not an
        /// override.
        /// </summary>
        private bool HasStyleOverride(string sid) {
            SessSet ss;
            return !string.IsNullOrEmpty(sid) && _sessSettings.TryGetValue(sid, out ss) && ss.claudeOverride &&
                   (!string.IsNullOrEmpty(ss.bg) || !string.IsNullOrEmpty(ss.fg) || !string.IsNullOrEmpty(ss.font) || ss.size > 0);
        }
        /// <summary>
        /// Builds the expected transcript path as projects\&lt;encoded
        /// workDir&gt;\&lt;sid&gt;.jsonl, then passes it through PathWithin so a sid containing
        /// separators or ".." that escapes the projects folder yields "".
        /// </summary>
        private static string TranscriptPath(string workDir, string sid) {
            if (string.IsNullOrWhiteSpace(workDir) || string.IsNullOrWhiteSpace(sid)) return "";
            string projRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects");
            return PathWithin(projRoot, System.IO.Path.Combine(projRoot, EncodeProject(workDir), sid + ".jsonl"));
        }
        /// <summary>
        /// Normalises both paths and accepts the target only if it lies under baseDir plus a
        /// trailing separator, so a sibling like "projects2" does not match "projects". Invalid
        /// paths throw and return "".
        /// </summary>
        private static string PathWithin(string baseDir, string path) {
            try {
                string full = System.IO.Path.GetFullPath(path);
                string root = System.IO.Path.GetFullPath(baseDir).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
                return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? full : "";
            } catch { return ""; }
        }
        /// <summary>
        /// Reduces a raw model id to a family name plus the first digits-separator-digits pair, so
        /// an id with a known family and "4-5" gives that family and "4.5". Unknown ids are
        /// returned as-is, cut to 18 characters.
        /// </summary>
        private static string ShortModel(string raw) {
            if (string.IsNullOrWhiteSpace(raw)) return "";
            string m = raw.ToLowerInvariant();
            string fam = m.Contains("opus") ? "Opus" : m.Contains("sonnet") ? "Sonnet" : m.Contains("haiku") ? "Haiku" : "";
            if (fam == "") return raw.Length > 18 ? raw.Substring(0, 18) : raw;
            var mv = System.Text.RegularExpressions.Regex.Match(m, @"(\d+)[-.](\d+)");
            return mv.Success ? fam + " " + mv.Groups[1].Value + "." + mv.Groups[2].Value : fam;
        }
        /// <summary>
        /// Scans at most the first 400 lines and parses only lines containing "model". The first
        /// message.model that ShortModel turns into something non-empty wins; bad lines are
        /// skipped.
        /// </summary>
        private static string ModelFromJsonl(string path) {
            try {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path)) return "";
                int scanned = 0;
                foreach (var line in System.IO.File.ReadLines(path)) {
                    if (++scanned > 400) break;
                    if (line.IndexOf("\"model\"", StringComparison.Ordinal) < 0) continue;
                    try {
                        using var doc = JsonDocument.Parse(line);
                        if (doc.RootElement.TryGetProperty("message", out var msg) && msg.TryGetProperty("model", out var mv)) {
                            string s = ShortModel(mv.GetString() ?? "");
                            if (s != "") return s;
                        }
                    } catch { }
                }
            } catch { }
            return "";
        }
        /// <summary>
        /// Searches every project subfolder for &lt;sid&gt;.jsonl and returns the first hit in
        /// GetDirectories order, for when the working directory is unknown or encodes differently.
        /// </summary>
        private static string FindTranscriptBySid(string sid) {
            try {
                if (string.IsNullOrWhiteSpace(sid)) return "";
                string projRoot = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects");
                if (!System.IO.Directory.Exists(projRoot)) return "";
                foreach (var d in System.IO.Directory.GetDirectories(projRoot)) {
                    string p = PathWithin(d, System.IO.Path.Combine(d, sid + ".jsonl"));
                    if (!string.IsNullOrEmpty(p) && System.IO.File.Exists(p)) return p;
                }
            } catch { }
            return "";
        }
        /// <summary>
        /// Tries the path derived from workDir first and falls back to a search by sid only when
        /// that path yields no model.
        /// </summary>
        private string ResolveModel(string workDir, string sid) {
            string p = TranscriptPath(workDir, sid);
            string m = ModelFromJsonl(p);
            if (!string.IsNullOrEmpty(m)) return m;
            return ModelFromJsonl(FindTranscriptBySid(sid));
        }
        private static string SpeakLedgerPath() {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ClaudeSpeak", "claudespeak-sessions.json");
        }
        /// <summary>
        /// A missing file, unreadable JSON or a JSON null all give an empty list, so callers never
        /// see null.
        /// </summary>
        private List<SpeakSess> LoadSpeakLedger() {
            try {
                if (System.IO.File.Exists(SpeakLedgerPath()))
                    return JsonSerializer.Deserialize<List<SpeakSess>>(System.IO.File.ReadAllText(SpeakLedgerPath())) ?? new List<SpeakSess>();
            } catch { }
            return new List<SpeakSess>();
        }
        /// <summary>
        /// Moves the sid to the front, removing any earlier copy case-insensitively, and trims the
        /// list to the 100 newest. A blank name is stored as a fixed default and a null workDir as
        /// "".
        /// </summary>
        private void AddSpeakLedger(string sid, string name, string workDir) {
            if (string.IsNullOrWhiteSpace(sid)) return;
            try {
                var list = LoadSpeakLedger();
                list.RemoveAll(l => string.Equals(l.sid, sid, StringComparison.OrdinalIgnoreCase));
                list.Insert(0, new SpeakSess { sid = sid, name = string.IsNullOrWhiteSpace(name) ? "Claude" : name, workDir = workDir ?? "" });
                if (list.Count > 100) list = list.GetRange(0, 100);
                // The settings folder may not exist on first use; WriteAllText would fail without
                // it.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SpeakLedgerPath())!);
                System.IO.File.WriteAllText(SpeakLedgerPath(), JsonSerializer.Serialize(list));
            } catch { }
        }
        /// <summary>
        /// Writes back only when something was removed, so deleting an unknown sid leaves the file
        /// untouched.
        /// </summary>
        private void RemoveSpeakLedger(string sid) {
            if (string.IsNullOrWhiteSpace(sid)) return;
            try {
                var list = LoadSpeakLedger();
                if (list.RemoveAll(l => string.Equals(l.sid, sid, StringComparison.OrdinalIgnoreCase)) > 0) {
                    System.IO.File.WriteAllText(SpeakLedgerPath(), JsonSerializer.Serialize(list));
                }
            } catch { }
        }
        /// <summary>
        /// Returns true even when no transcript file existed, because the ledger entry is removed
        /// either way; false only for a blank sid or an exception from Delete.
        /// </summary>
        private bool DeleteSessionTranscript(string workDir, string sid) {
            if (string.IsNullOrWhiteSpace(sid)) return false;
            try {
                string p = TranscriptPath(workDir, sid);
                if (!string.IsNullOrEmpty(p) && System.IO.File.Exists(p)) System.IO.File.Delete(p);
                RemoveSpeakLedger(sid);
                return true;
            } catch { return false; }
        }
        private static string RecentFoldersPath() {
            return System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ClaudeSpeak", "recent-folders.txt");
        }
        /// <summary>
        /// Blank lines are dropped, so a hand-edited file with gaps still loads cleanly.
        /// </summary>
        private List<string> LoadRecentFolders(){
            try{ if(System.IO.File.Exists(RecentFoldersPath()))return System.IO.File.ReadAllLines(RecentFoldersPath()).Where(l=>!string.IsNullOrWhiteSpace(l)).ToList(); }catch{}
            return new List<string>();
        }
        /// <summary>
        /// Same move-to-front scheme as the ledger, capped at 12 folders.
        /// </summary>
        private void AddRecentFolder(string dir){
            if(string.IsNullOrWhiteSpace(dir))return;
            try{ var l=LoadRecentFolders(); l.RemoveAll(d=>string.Equals(d,dir,StringComparison.OrdinalIgnoreCase)); l.Insert(0,dir);
                if(l.Count>12)l=l.GetRange(0,12);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RecentFoldersPath())!);
                System.IO.File.WriteAllLines(RecentFoldersPath(),l);}catch{}
        }
        /// <summary>
        /// Maps drive colons and both slash kinds to '-', so "C:\work\app" becomes "C--work-app",
        /// the folder name used under projects.
        /// </summary>
        private static string EncodeProject(string cwd) { return cwd.Replace(':','-').Replace('\\','-').Replace('/','-'); }
        /// <summary>
        /// Lists every transcript in the folder's project directory, newest write first. The name
        /// and model are read from each file here, so cost grows with the number of transcripts.
        /// </summary>
        private List<SpeakSess> EnumResumeSessions(string folder) {
            var res = new List<SpeakSess>();
            try {
                string projDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "projects", EncodeProject(folder));
                if (!System.IO.Directory.Exists(projDir)) return res;
                foreach (var f in System.IO.Directory.GetFiles(projDir, "*.jsonl").OrderByDescending(System.IO.File.GetLastWriteTimeUtc)) {
                    string sid = System.IO.Path.GetFileNameWithoutExtension(f);
                    res.Add(new SpeakSess { sid = sid, name = SessionNameFromJsonl(f), workDir = folder, model = ModelFromJsonl(f) });
                }
            } catch { }
            return res;
        }
        /// <summary>
        /// Reads up to 200 lines. A non-empty "summary" record returns at once, even if a user
        /// message came first. Otherwise the first user message text is kept: either a plain string
        /// or the first "text" block of an array. Text starting with "&lt;" is skipped. The
        /// fallback is "Session".
        /// </summary>
        private static string SessionNameFromJsonl(string path) {
            try {
                string firstUser = "";
                int scanned = 0;
                foreach (var line in System.IO.File.ReadLines(path)) {
                    if (++scanned > 200) break;
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    try {
                        using var doc = JsonDocument.Parse(line);
                        var r = doc.RootElement;
                        string? type = r.TryGetProperty("type", out var tp) ? tp.GetString() : null;
                        if (type == "summary" && r.TryGetProperty("summary", out var sm)) { var s = sm.GetString(); if (!string.IsNullOrWhiteSpace(s)) return ClipOneLine(s); }
                        if (firstUser == "" && type == "user" && r.TryGetProperty("message", out var msg)) {
                            string? text = null;
                            if (msg.TryGetProperty("content", out var c)) {
                                if (c.ValueKind == JsonValueKind.String) text = c.GetString();
                                else if (c.ValueKind == JsonValueKind.Array) foreach (var block in c.EnumerateArray()) { if (block.TryGetProperty("type", out var bt) && bt.GetString() == "text" && block.TryGetProperty("text", out var t)) { text = t.GetString(); break; } }
                            }
                            if (!string.IsNullOrWhiteSpace(text) && !text.StartsWith("<")) firstUser = ClipOneLine(text);
                        }
                    } catch { }
                }
                return firstUser != "" ? firstUser : "Session";
            } catch { return "Session"; }
        }
        /// <summary>
        /// Reads only the last 256 KB, opened with ReadWrite sharing so a transcript still being
        /// written can be read. It finds the final "key":"value" occurrence and unescapes it by
        /// hand.
        /// </summary>
        private static string LastTranscriptValue(string workDir, string sid, string jsonKey) {
            try {
                string p = ResolveTranscript(workDir, sid);
                if (string.IsNullOrEmpty(p) || !System.IO.File.Exists(p)) return "";
                using var fs = new System.IO.FileStream(p, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                long len = fs.Length; int take = (int)Math.Min(len, 256 * 1024);
                // For a file smaller than 256 KB, take equals len and the seek lands at offset 0,
                // so the whole file is read.
                fs.Seek(len - take, System.IO.SeekOrigin.Begin);
                var buf = new byte[take]; int rd = fs.Read(buf, 0, take);
                string chunk = Encoding.UTF8.GetString(buf, 0, rd);
                // Matches only a string value written with no space after the colon; any other
                // JSON spacing is not found.
                string needle = "\"" + jsonKey + "\":\"";
                int idx = chunk.LastIndexOf(needle, StringComparison.Ordinal);
                if (idx < 0) return "";
                idx += needle.Length;
                var sb = new StringBuilder();
                // An escaped character is kept literally, except \n and \t, which become spaces.
                // So Fix \"bug\"\nnow yields Fix "bug" now, and scanning stops at the first
                // unescaped quote.
                while (idx < chunk.Length && chunk[idx] != '"') {
                    if (chunk[idx] == '\\' && idx + 1 < chunk.Length) { idx++; sb.Append(chunk[idx] == 'n' || chunk[idx] == 't' ? ' ' : chunk[idx]); }
                    else sb.Append(chunk[idx]);
                    idx++;
                }
                string val = sb.ToString().Trim();
                // The result is clipped to 80 characters and trimmed again so the cut does not
                // leave trailing spaces.
                return val.Length > 80 ? val.Substring(0, 80).TrimEnd() : val;
            } catch { return ""; }
        }
        private static string SessionAiTitle(string workDir, string sid) {
            return LastTranscriptValue(workDir, sid, "aiTitle");
        }
        private static string SessionCustomTitle(string workDir, string sid) {
            return LastTranscriptValue(workDir, sid, "customTitle");
        }
        /// <summary>
        /// Name precedence: a user-set name in the session settings, then the transcript's latest
        /// AI title, then the name of a loaded tab with that sid, then the ledger name.
        /// </summary>
        private string SessDisplayName(string sid, string ledgerName, string workDir) {
            SessSet ss;
            if (!string.IsNullOrEmpty(sid) && _sessSettings.TryGetValue(sid, out ss) && !string.IsNullOrWhiteSpace(ss.name))
                return ss.name;
            string ai = SessionAiTitle(workDir, sid);
            if (!string.IsNullOrWhiteSpace(ai)) return ai;
            try {
                // LoadedSessions is read on the UI thread. Any failure here, including no matching
                // tab, falls through to the ledger name.
                string live = RunOnUi(() => LoadedSessions().FirstOrDefault(l => string.Equals(l.sid, sid, StringComparison.OrdinalIgnoreCase)).name);
                if (!string.IsNullOrWhiteSpace(live)) return live;
            } catch { }
            return ledgerName;
        }
        /// <summary>
        /// Returns the transcript's last write time as Unix milliseconds, or 0 when no transcript
        /// is found. The drawer sorts on and shows this value.
        /// </summary>
        private static long LastUsedMs(string workDir, string sid) {
            try {
                string p = TranscriptPath(workDir, sid);
                if (string.IsNullOrEmpty(p) || !System.IO.File.Exists(p)) p = FindTranscriptBySid(sid);
                if (!string.IsNullOrEmpty(p) && System.IO.File.Exists(p))
                    return new DateTimeOffset(System.IO.File.GetLastWriteTimeUtc(p)).ToUnixTimeMilliseconds();
            } catch { }
            return 0;
        }
        /// <summary>
        /// Newlines are flattened so the name cannot submit early. Nothing is sent when the
        /// transcript's latest custom title already equals the name. Otherwise the Esc value goes
        /// first, then a 120 ms pause, then the /rename command followed by Enter.
        /// </summary>
        private async Task SendRenameAsync(ConPtySession pty, string name, string sid, string workDir) {
            if (pty == null || string.IsNullOrWhiteSpace(name)) return;
            name = name.Replace("\r", " ").Replace("\n", " ").Trim();
            if (name.Length == 0) return;
            if (string.Equals(SessionCustomTitle(workDir, sid), name, StringComparison.Ordinal)) return;
            try { pty.Write(Esc.ToString()); await Task.Delay(120);
                  pty.Write("/rename " + name + "\r"); } catch { }
        }
        /// <summary>
        /// Grows the bottom margin by one unit and restores it, forcing two layout passes so the
        /// web view re-measures after the drawer opens.
        /// </summary>
        private void NudgeViewLayout(WebView2CompositionControl? v) {
            if (v == null) return;
            RunOnUi(() => {
                try {
                    var m = v.Margin;
                    v.Margin = new System.Windows.Thickness(m.Left, m.Top, m.Right, m.Bottom + 1);
                    v.UpdateLayout();
                    v.Margin = m;
                    v.UpdateLayout();
                } catch { }
            });
        }
        /// <summary>
        /// Same two-step lookup as ResolveModel: the derived path first, then a search by sid.
        /// </summary>
        private static string ResolveTranscript(string workDir, string sid) {
            string p = TranscriptPath(workDir, sid);
            if (!string.IsNullOrEmpty(p) && System.IO.File.Exists(p)) return p;
            return FindTranscriptBySid(sid);
        }
        /// <summary>
        /// Returns the last path segment after normalising slashes and trailing separators, so
        /// "C:/work/app/" gives "app".
        /// </summary>
        private static string ShortDir(string workDir) {
            if (string.IsNullOrWhiteSpace(workDir)) return "";
            string d = workDir.Replace('/', '\\').TrimEnd('\\');
            int i = d.LastIndexOf('\\');
            return i < 0 ? d : d.Substring(i + 1);
        }
        private static long TranscriptBytes(string workDir, string sid) {
            try {
                string p = ResolveTranscript(workDir, sid);
                if (!string.IsNullOrEmpty(p) && System.IO.File.Exists(p)) return new System.IO.FileInfo(p).Length;
            } catch { }
            return 0;
        }
        /// <summary>
        /// Cached per sid and valid only while the file's write time and length both match. With
        /// compute false, a stale or missing entry returns (-1, -1) rather than scanning; (-1, -1)
        /// also means no transcript.
        /// </summary>
        private (long inTok, long outTok) UsageFor(string workDir, string sid, bool compute) {
            string p = ResolveTranscript(workDir, sid);
            if (string.IsNullOrEmpty(p) || !System.IO.File.Exists(p)) return (-1, -1);
            long mtime, len;
            try {
                var fi = new System.IO.FileInfo(p);
                mtime = fi.LastWriteTimeUtc.Ticks; len = fi.Length;
            } catch { return (-1, -1); }
            lock (_usageLock) {
                UsageStat c;
                if (_usageCache.TryGetValue(sid, out c) && c.Mtime == mtime && c.Len == len) return (c.InTok, c.OutTok);
            }
            if (!compute) return (-1, -1);
            long inT = 0, outT = 0;
            try {
                // Only the first input_tokens and output_tokens on each line are counted. The
                // offsets 15 and 16 are the lengths of the two search strings, colon included.
                foreach (var line in System.IO.File.ReadLines(p)) {
                    int i = line.IndexOf("\"input_tokens\":", StringComparison.Ordinal);
                    if (i >= 0) inT += ParseLongAt(line, i + 15);
                    int o = line.IndexOf("\"output_tokens\":", StringComparison.Ordinal);
                    if (o >= 0) outT += ParseLongAt(line, o + 16);
                }
            } catch { }
            lock (_usageLock) _usageCache[sid] = new UsageStat { Mtime = mtime, Len = len, InTok = inT, OutTok = outT };
            return (inT, outT);
        }
        /// <summary>
        /// Reads consecutive ASCII digits from start and stops at the first non-digit, so a space
        /// after the colon yields 0.
        /// </summary>
        private static long ParseLongAt(string s, int start) {
            long v = 0;
            for (int k = start; k < s.Length && s[k] >= '0' && s[k] <= '9'; k++) v = v * 10 + (s[k] - '0');
            return v;
        }
        /// <summary>
        /// A missing or blank folder falls back to ResolveCwd. Sessions already in the ledger are
        /// left out of the resume list, and the current folder is added to the front of the folder
        /// list only in this payload, not on disk.
        /// </summary>
        private void PushSessionList(string folder){
            if(string.IsNullOrWhiteSpace(folder)||!System.IO.Directory.Exists(folder))folder=ResolveCwd();
            var ledger=LoadSpeakLedger();
            var ledgerSids=new HashSet<string>(ledger.Select(e=>e.sid),StringComparer.OrdinalIgnoreCase);
            var resume=EnumResumeSessions(folder).Where(e=>!ledgerSids.Contains(e.sid)).ToList();
            var recent=LoadRecentFolders();
            if(!recent.Any(d=>string.Equals(d,folder,StringComparison.OrdinalIgnoreCase)))recent.Insert(0,folder);
            var loaded=RunOnUi(()=>LoadedSessions().Select(s=>s.sid).ToList());
            // Token values use compute false, so uncached sessions go out as -1 at first and are
            // filled in by the background pass below.
            var payload=JsonSerializer.Serialize(new{folder=folder,folders=recent,
                loaded=loaded,
                ledger=ledger.Select(e=>{long msx=LastUsedMs(e.workDir,e.sid);var tk=UsageFor(e.workDir,e.sid,false);return new{sid=e.sid,name=SessDisplayName(e.sid,e.name,e.workDir),workDir=e.workDir,tag=FolderTag(e.workDir),dir=ShortDir(e.workDir),model=ResolveModel(e.workDir,e.sid),ts=msx,sz=TranscriptBytes(e.workDir,e.sid),inT=tk.inTok,outT=tk.outTok};}).ToList(),
                resume=resume.Select(e=>{long msx=LastUsedMs(e.workDir,e.sid);var tk=UsageFor(e.workDir,e.sid,false);return new{sid=e.sid,name=e.name,model=e.model,dir=ShortDir(e.workDir),ts=msx,sz=TranscriptBytes(e.workDir,e.sid),inT=tk.inTok,outT=tk.outTok};}).ToList()});
            // The payload is sent only if the active view's core web view exists; otherwise this
            // push is dropped.
            RunOnUi(()=>{var v=ActiveTermView();if(v?.CoreWebView2!=null)
                v.CoreWebView2.ExecuteScriptAsync("window.setSessionsList && window.setSessionsList("+payload+")");});
            // Compute per-session token totals in the background (cached after first scan), then push live.
            var toScan = ledger.Select(e=>(e.sid,e.workDir)).Concat(resume.Select(e=>(e.sid,e.workDir))).ToList();
            // Runs off the UI thread. Each computed total is marshalled back and sent alone, and
            // sessions with no transcript (-1) are skipped.
            Task.Run(()=>{
                foreach (var (sid, d) in toScan) {
                    var (inT, outT) = UsageFor(d, sid, true);
                    if (inT < 0) continue;
                    RunOnUi(()=>{var v=ActiveTermView();
                        if (v?.CoreWebView2 != null)
                            v.CoreWebView2.ExecuteScriptAsync("window.setSessionTokens && window.setSessionTokens("+JsonSerializer.Serialize(sid)+","+inT+","+outT+")");});
                }
            });
        }
        // Sidebar session-drawer handlers (sessionsList / pick / open / delete / drawerOpened).
        // Returns false for unrelated message types so the caller's switch can continue.
        private bool HandleSessionDrawerMsg(string type, JsonElement root) {
            // Each handled case returns true. Where workDir is missing, the configured working
            // directory is used.
            switch (type){
                case "drawerOpened":
                    // Needs no payload; it only refreshes the active view's layout.
                    NudgeViewLayout(ActiveTermView());
                    return true;
                case "sessionsList":{
                    string folder=root.TryGetProperty("workDir",out var w)?w.GetString()??"":"";
                    PushSessionList(string.IsNullOrWhiteSpace(folder)?_cfgWorkDir:folder);}
                    return true;
                case "deleteLedger":{
                    var sidv=root.TryGetProperty("sid",out var w3)?w3.GetString()??"":"";
                    string wd3=root.TryGetProperty("workDir",out var w4)?w4.GetString()??"":"";
                    // Removes only the ledger entry; the transcript file stays, so the session can
                    // reappear under resume for its folder.
                    RemoveSpeakLedger(sidv); PushSessionList(string.IsNullOrWhiteSpace(wd3)?_cfgWorkDir:wd3);}
                    return true;
                case "deleteSession":{
                    var dsid=root.TryGetProperty("sid",out var dsr)?dsr.GetString()??"":"";
                    string dwd=root.TryGetProperty("workDir",out var dwr)?dwr.GetString()??"":"";
                    string ddir=string.IsNullOrWhiteSpace(dwd)?_cfgWorkDir:dwd;
                    // Deletes the transcript and the ledger entry, then refreshes the list for the
                    // same directory that was used to locate the file.
                    DeleteSessionTranscript(ddir,dsid); PushSessionList(ddir);}
                    return true;
                case "pickSessionFolder":
                    // The folder dialog runs on the UI thread, starting from the configured
                    // directory when it exists; cancelling leaves the list as it was.
                    RunOnUi(()=>{using(var dlg=new System.Windows.Forms.FolderBrowserDialog()){
                        dlg.Description="Choose project folder";dlg.ShowNewFolderButton=true;
                        if(System.IO.Directory.Exists(_cfgWorkDir))dlg.SelectedPath=_cfgWorkDir;
                        if(dlg.ShowDialog()==System.Windows.Forms.DialogResult.OK)
                            PushSessionList(dlg.SelectedPath);}});
                    return true;
                // A blank sid is ignored. A session already loaded is only selected, so a second
                // tab is never opened for the same sid; a blank name becomes "Session".
                case "openSessionTab":{
                    var osid=root.TryGetProperty("sid",out var ow)?ow.GetString()??"":"";
                    string oname=root.TryGetProperty("name",out var on)?on.GetString()??"":"";
                    var odir=root.TryGetProperty("workDir",out var od)?od.GetString()??"":"";
                    if(!string.IsNullOrWhiteSpace(osid)){
                        string onm=string.IsNullOrWhiteSpace(oname)?"Session":oname;
                        RunOnUi(()=>{
                            if(IsSessionLoaded(osid)) SelectSessionTab(osid);
                            else AddTerminalTab(onm,osid,odir);
                        });
                    }}
                    return true;
                default:
                    // Unknown types return false so the caller's own switch can handle them.
                    return false;
            }
        }
    }
}
