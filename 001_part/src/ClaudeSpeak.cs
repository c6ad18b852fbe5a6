using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;
using System.Net.Mail;

namespace ClaudeSpeak
{
    public partial class ClaudeSpeakControl : UserControl
    {
        void SelectSessionTab(string sid)
        {
            // Select whichever tab corresponds to this session.
            foreach (var o in _bottomTabs.Items)
            {
                if (o is not TabItem tb) continue;
                string tbSid = (tb.Tag is TermInfo z) ? z.SessionId : _sessionId;
                if (!string.IsNullOrEmpty(tbSid) && tbSid == sid)
                { if (_bottomTabs.SelectedItem != tb) _bottomTabs.SelectedItem = tb; break; }
            }
            PushActiveSession();
        }


        void RemoveHistory(string sid, string id)
        {
            if (string.IsNullOrEmpty(sid)) sid = _sessionId;
            if (string.IsNullOrEmpty(sid)) return;
            var f = HistoryFile(sid);
            var list = ReadHist(f); list.RemoveAll(e => e.id == id);
            WriteHist(f, list); PushHistory();
        }
        void ClearHistory(string sid, string dir)
        {
            try
            {
                if (sid == "*")
                {
                    foreach (var f in Directory.GetFiles(HistoryDir(), "*.json"))
                    { var l = ReadHist(f); l.RemoveAll(e => e.dir == dir); WriteHist(f, l); }
                }
                else
                {
                    if (string.IsNullOrEmpty(sid)) sid = _sessionId;
                    if (string.IsNullOrEmpty(sid)) return;
                    var f = HistoryFile(sid);
                    var l = ReadHist(f); l.RemoveAll(e => e.dir == dir); WriteHist(f, l);
                }
            }
            catch { }
            PushHistory();
        }

        void PushHistory()
        {
            var list = new List<object>();
            foreach (var (sid, name) in LoadedSessions())
            {
                string voice = _sessSettings.TryGetValue(sid, out var S) ? S.voice : "";
                var hist = ReadHist(HistoryFile(sid));
                bool hasReceived = false;
                foreach (var e in hist) if (e.dir == "received" && !string.IsNullOrWhiteSpace(e.text)) { hasReceived = true; break; }
                if (!hasReceived)
                {
                    var tr = AllAssistantMessages(sid, 60);
                    if (tr.Count > 0)
                    {
                        var h = new List<HistEntry>();
                        foreach (var m in tr) h.Add(new HistEntry { id = "tx_" + m.Item2, dir = "received", text = m.Item1, t = m.Item2, key = "" });
                        h.AddRange(hist); hist = h;
                    }
                }
                list.Add(new { sid, name, voice, hist });
            }
            string json;
            try { json = JsonSerializer.Serialize(list); } catch { json = "[]"; }
            RunOnUi(() =>
            {
                if (web.CoreWebView2 == null) return;
                web.CoreWebView2.ExecuteScriptAsync("window.loadHistoryData && window.loadHistoryData(" + json + ")");
                PushActiveSession(); // also push the active session alongside the history feed
            });
        }

        static string SafeRead(string path)
        {
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using var sr = new StreamReader(fs);
                    return sr.ReadToEnd().Trim();
                }
                catch (IOException) { Thread.Sleep(30); }
                catch { return ""; }
            }
            return "";
        }


        async Task SpeakAsync(string text, string session)
        {
            _lastSpoken = text;
            if (web.CoreWebView2 == null) return;
            string v = VoiceFor(session);
            string js = "window.speakText(" + JsonSerializer.Serialize(text) + "," + JsonSerializer.Serialize(session ?? "")
                + "," + JsonSerializer.Serialize(SessionName(session))
                + "," + JsonSerializer.Serialize(v ?? "")
                + "," + (ShouldPrefixName(session) ? "true" : "false") + ")";
            await web.CoreWebView2.ExecuteScriptAsync(js);
        }

        string VoiceFor(string sid)
        {
            if (string.IsNullOrEmpty(sid) || !_sessSettings.TryGetValue(sid, out var S)) return "";
            return S.voice;
        }
        // Speak a tab's own name prefix ONLY when it shares a voice with ANOTHER open tab — i.e. exactly when
        // hearing the voice alone couldn't tell you which tab it's from.
        bool ShouldPrefixName(string sid)
        {
            if (string.IsNullOrEmpty(sid)) return false;
            var all = LoadedSessions();
            if (all.Count <= 1) return false;
            string mine = VoiceFor(sid);
            return all.Count(o => string.Equals(VoiceFor(o.Item1), mine, StringComparison.Ordinal)) > 1;
        }
        string SessionName(string sid)
        {
            if (string.IsNullOrEmpty(sid)) return "";
            if (sid == _sessionId) return _mainTermName;
            foreach (var S in _extraTerms) if (S.SessionId == sid) return S.Name;
            return "";
        }
    }
}
