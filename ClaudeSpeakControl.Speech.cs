/*
 * Removes entries from a session's saved history, reads shared text files with retries, and sends
 * text to the embedded web page to be spoken. Speaking builds a window.speakText call whose
 * arguments are JSON-encoded, so the text and names arrive as JavaScript string literals.
 */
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

        void RemoveHistory(string sid, string id)
        {
            // A null or empty session id falls back to the current session; if there is none,
            // nothing changes.
            if (string.IsNullOrEmpty(sid)) sid = _sessionId;
            if (string.IsNullOrEmpty(sid)) return;
            var f = HistoryFile(sid);
            // Every entry with a matching id is removed. The file is rewritten and the history
            // pushed even when nothing matched.
            var list = ReadHist(f); list.RemoveAll(e => e.id == id);
            WriteHist(f, list); PushHistory();
        }

        static string SafeRead(string path)
        {
            // Up to ten tries, 30 ms apart, wait out IO sharing conflicts; any other exception
            // returns "" at once.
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
            // Recorded before the WebView check, so the text is kept even when nothing can be
            // spoken.
            _lastSpoken = text;
            if (web.CoreWebView2 == null) return;
            string v = VoiceFor(session);
            string js = "window.speakText(" + JsonSerializer.Serialize(text) + "," + JsonSerializer.Serialize(session ?? "")
                + "," + JsonSerializer.Serialize(SessionName(session))
                + "," + JsonSerializer.Serialize(v ?? "")
                + "," + (ShouldPrefixName(session) ? "true" : "false") + ")";
            await web.CoreWebView2.ExecuteScriptAsync(js);
        }

        // The speaking session's own saved voice for the queue's {voice, text} item; "" when unset so the
        // page's default voice is used.
        string VoiceFor(string sid)
        {
            if (string.IsNullOrEmpty(sid) || !_sessSettings.TryGetValue(sid, out var S)) return "";
            // A saved voice applies only when listenOverride is set.
            return S.listenOverride ? S.voice : "";
        }
    }
}
