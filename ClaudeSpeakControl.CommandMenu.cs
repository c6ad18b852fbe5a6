using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualStudio.Shell;
using Microsoft.Web.WebView2.Wpf;

namespace ClaudeSpeak;

public partial class ClaudeSpeakControl : UserControl
{

    // Hook the template's scroll buttons and the mouse wheel; disable an arrow at its end.
    private static void WireTabScroll(TabControl tabs)
    {
        try
        {
            // If any named part is missing, for example under a different template, the method
            // returns without wiring anything.
            var sv = tabs.Template.FindName("PART_TabScroll", tabs) as ScrollViewer;
            var left = tabs.Template.FindName("PART_ScrollLeft", tabs) as RepeatButton;
            var right = tabs.Template.FindName("PART_ScrollRight", tabs) as RepeatButton;
            if (sv == null || left == null || right == null) return;
            // Loaded fires again whenever the control re-enters the visual tree. The tag on the
            // left button stops handlers from being attached twice, which would double every
            // scroll step.
            if (left.Tag as string == "wired") return; // already wired
            left.Tag = "wired";
            left.Click += (s, e) => sv.LineLeft();
            right.Click += (s, e) => sv.LineRight();
            // Wheel up (positive Delta) moves 40 px left and wheel down moves 40 px right. The
            // ScrollViewer clamps offsets past either end. Marking the event handled keeps the
            // outer content from scrolling too.
            sv.PreviewMouseWheel += (s, e) => { sv.ScrollToHorizontalOffset(sv.HorizontalOffset - (e.Delta > 0 ? 40 : -40)); e.Handled = true; };
            sv.ScrollChanged += (s, e) => UpdateScrollArrows();
            sv.SizeChanged += (s, e) => UpdateScrollArrows();
            void UpdateScrollArrows()
            {
                // The 0.1 px tolerance absorbs fractional offsets, so an arrow disables exactly at
                // its end.
                left.IsEnabled = sv.HorizontalOffset > 0.1;
                right.IsEnabled = sv.HorizontalOffset < sv.ScrollableWidth - 0.1;
                // Hidden, unlike Collapsed, keeps the arrows' 22 px reserved. The viewport
                // therefore doesn't change width when overflow starts or stops.
                right.Visibility = sv.ScrollableWidth > 0 ? Visibility.Visible : Visibility.Hidden;
                left.Visibility = sv.ScrollableWidth > 0 ? Visibility.Visible : Visibility.Hidden;
            }

            UpdateScrollArrows();
        }
        catch {}
    }

    /// <summary>Idempotently inserts icon buttons into the bottom-bar's LEFT stretch cell.</summary>
    private void InsertBottomBarButtons()
    {
        if (_bottomBtnsAdded) return;
        try
        {
            _bottomTabs.ApplyTemplate(); // force PART_LeftButtons to exist even before first paint
            var left = _bottomTabs.Template?.FindName("PART_LeftButtons", _bottomTabs) as StackPanel;
            if (left == null) return;
            // The flag is set only once the panel is found. A call made before the template exists
            // can therefore succeed on a later attempt.
            _bottomBtnsAdded = true;
            // Sessions opens the drawer; New Session opens the session settings.
            left.Children.Add(MakeBottomBarIcon("M256 150 L256 188 M226 150 L286 150 M121 350 A135 135 0 1 1 391 350 A135 135 0 1 1 121 350 M256 350 L205 350 M256 350 L300 312 M92 300 L52 345 L92 390 M420 300 L460 345 L420 390", "Sessions (resume / reopen)", () => OpenSessionsDrawerHost(), stroke: true));
            left.Children.Add(MakeBottomBarIcon("M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8l-6-6zm2 14h-3v3h-2v-3H8v-2h3v-3h2v3h3v2zM13 9V3.5L18.5 9H13z", "New Session", () => OpenNewSessionHost()));
        }
        catch { }
    }

    // ---------- Host-side drawer triggers (mirror of the web SESSIONS / NEW buttons) --
    // Fire the same hooks the web buttons do, on the ACTIVE terminal.
    private void OpenSessionsDrawerHost()
    {
        var view = ActiveTermView();
        if (view?.CoreWebView2 != null) view.CoreWebView2.ExecuteScriptAsync("window.openSessionsDrawer && window.openSessionsDrawer()");
    }

    // One-time async initialization; a failure is logged and allows another attempt.
    private async System.Threading.Tasks.Task OnLoadedAsync()
    {
        if (_initialized) return;
        // The flag is set before the await so a second Loaded during initialization can't start a
        // parallel run. It is cleared on failure so the next Loaded retries.
        _initialized = true;
        try { await InitializeAsync(); }
        catch (Exception ex) { _initialized = false; LogDiag("init failed: " + ex); }
    }

    /// <summary>Runs <paramref name="func"/> on the main thread and waits for its result.</summary>
    private T RunOnUi<T>(Func<T> func) =>
        ThreadHelper.JoinableTaskFactory.Run(async () =>
        {
            // Run blocks the calling thread until func has finished on the main thread. The caller
            // gets func's return value, or its exception.
            await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();
            return func();
        });

    /// <summary>
    /// Same blocking behaviour as the generic form; the bool exists only to reuse it.
    /// </summary>
    private void RunOnUi(Action action) => RunOnUi<bool>(() => { action(); return true; });

    /// <summary>Fire-and-forget the action onto the main thread. Unlike the sync RunOnUi it never
    /// blocks the caller, so it is safe to use from background threads.</summary>
    private void PostToUi(Action action)
    {
        // FileAndForget reports a fault from the action under the given name instead of leaving it
        // unobserved.
        _uiPostFactory.RunAsync(async () =>
        {
            await _uiPostFactory.SwitchToMainThreadAsync();
            action();
        }).FileAndForget("claudespeak/postToUi");
    }

    // ---- SMTP (email a bug report) -----------------------------------------
    private static string SmtpDir() =>
        System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ClaudeSpeak");
    private static string SmtpJsonPath() => System.IO.Path.Combine(SmtpDir(), "smtp.json");
    private static string SmtpDatPath() => System.IO.Path.Combine(SmtpDir(), "smtp.dat");

    private static byte[]? Protect(byte[] data)
    {
        // Only the same Windows user can decrypt; no extra entropy is used. Any failure returns
        // null, and callers treat null as "no data".
        try { return System.Security.Cryptography.ProtectedData.Protect(data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser); }
        catch { return null; }
    }
    private static byte[]? Unprotect(byte[] data)
    {
        try { return System.Security.Cryptography.ProtectedData.Unprotect(data, null, System.Security.Cryptography.DataProtectionScope.CurrentUser); }
        catch { return null; }
    }

    /// <summary>Submit a bug report / feature request over SMTP (config-driven; bug reports can attach the
    /// session text files). Delivery failures are non-blocking — the web form just shows status.</summary>
    private void SubmitReport(string kind, string name, string company, string email, string description, bool includeFiles)
    {
        var cfg = LoadSmtpConfig();
        if (cfg == null)
        {
            // With no usable config, the sample is written and the page is pointed at smtp.json,
            // which the next load encrypts.
            WriteSmtpSample();
            PushReportResult(false, $"Email isn't configured yet. Fill in {SmtpJsonPath()} (it will be encrypted on first send).");
            return;
        }
        // Anything other than "feature", including null or empty, is sent as a bug report.
        var isBug = !string.Equals(kind, "feature", StringComparison.OrdinalIgnoreCase);
        var ver = GetType().Assembly.GetName().Version?.ToString() ?? "?";
        // _dir is read here on the calling thread, so the worker never touches the field.
        var dir = _dir;
        // SmtpClient.Send blocks, so the send runs on a pool thread. Results return through the
        // non-blocking PostToUi, so the worker never waits on the UI thread.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                using var msg = new System.Net.Mail.MailMessage();
                msg.From = new System.Net.Mail.MailAddress(cfg.from!, "Claude Speak");
                msg.To.Add(cfg.to!);
                // An empty or malformed reply address is dropped and doesn't fail the report.
                try { msg.ReplyToList.Add(new System.Net.Mail.MailAddress(email, name)); } catch { }
                msg.Subject = (isBug ? "Claude Speak Bug Report" : "Claude Speak Feature Request") + (string.IsNullOrWhiteSpace(name) ? "" : $" - {name}");
                var sb = new StringBuilder();
                sb.AppendLine($"Type: {(isBug ? "Bug" : "Feature Request")}");
                sb.AppendLine($"Name: {name}");
                if (!string.IsNullOrWhiteSpace(company)) sb.AppendLine($"Company: {company}");
                sb.AppendLine($"Email: {email}");
                sb.AppendLine($"Version: {ver} ({HostKey()})");
                sb.AppendLine();
                sb.AppendLine(description);
                msg.Body = sb.ToString();
                // Only top-level *.txt files in the session folder are attached, and only for bug
                // reports with includeFiles set. A file that can't be attached is skipped.
                if (isBug && includeFiles && System.IO.Directory.Exists(dir))
                {
                    foreach (var f in System.IO.Directory.GetFiles(dir, "*.txt"))
                    {
                        try { msg.Attachments.Add(new System.Net.Mail.Attachment(f)); } catch { }
                    }
                }
                using var smtp = new System.Net.Mail.SmtpClient(cfg.host!, cfg.port) { EnableSsl = cfg.ssl };
                // Without a user name the connection is made unauthenticated.
                if (!string.IsNullOrEmpty(cfg.user)) smtp.Credentials = new System.Net.NetworkCredential(cfg.user, cfg.password);
                smtp.Send(msg);
                PostToUi(() => PushReportResult(true, "Sent - thank you!"));
            }
            catch (Exception ex)
            {
                PostToUi(() => PushReportResult(false, $"Send failed: {ex.Message}"));
            }
        });
    }

    private void PushReportResult(bool ok, string message)
    {
        if (web?.CoreWebView2 == null) return;
        // Serializing the message yields a quoted, escaped string literal, so quotes or newlines
        // in it can't break the script.
        web.CoreWebView2.ExecuteScriptAsync("window.reportResult && window.reportResult(" + (ok ? "true" : "false") + ", " + JsonSerializer.Serialize(message) + ")");
    }

    // ---------- Command Menu ---------------------------------------------------
    private static string MenuConfigPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeSpeak", "menu.json");

    private static string Titleize(string key)
    {
        // Without an override, each dash-separated word is capitalized, so "add-dir" becomes "Add
        // Dir". Empty segments from doubled dashes stay as extra spaces.
        if (MenuLabelOverrides.TryGetValue(key, out var o)) return o;
        var parts = key.Split('-');
        for (var i = 0; i < parts.Length; i++)
            if (parts[i].Length > 0) parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
        return string.Join(" ", parts);
    }

    private void EnsureMenuLoaded()
    {
        if (_menuLoaded) return;
        // Marked loaded before reading, so a missing or unreadable menu.json is not retried this
        // session. The defaults below fill in for it.
        _menuLoaded = true;
        try
        {
            var p = MenuConfigPath();
            if (File.Exists(p))
            {
                var cfg = JsonSerializer.Deserialize<MenuCfg>(File.ReadAllText(p), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (cfg != null)
                {
                    _menuApplyAll = cfg.applyAll;
                    _menuGlobal.order   = cfg.order   ?? new List<string>();
                    _menuGlobal.enabled = new HashSet<string>(cfg.enabled ?? new List<string>());
                }
            }
        }
        catch { }
        // An empty saved order or enabled set falls back to the defaults, so disabling every
        // command brings the defaults back on the next load.
        if (_menuGlobal.order.Count == 0)  _menuGlobal.order = MenuBuiltins.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        if (_menuGlobal.enabled.Count == 0) _menuGlobal.enabled = new HashSet<string>(MenuDefault);
    }

    private void SaveMenuConfig()
    {
        try
        {
            var p = MenuConfigPath();
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            // Only applyAll and the global state are saved; per-pane overrides exist only in
            // memory.
            File.WriteAllText(p, JsonSerializer.Serialize(
                new MenuCfg { applyAll = _menuApplyAll, order = _menuGlobal.order, enabled = _menuGlobal.enabled.ToList() }));
        }
        catch { }
    }

    /// <summary>Which menu state a pane renders / reads / writes.
    /// Apply-to-all on -> always the global state (overrideState ignored).
    /// Apply-to-all off -> the pane's own override state, or the global state when it has none.</summary>
    private MenuState ActiveMenuState(MenuState? overrideState)
    {
        EnsureMenuLoaded();
        return _menuApplyAll ? _menuGlobal : (overrideState ?? _menuGlobal);
    }

    // Custom commands from the user-global ~/.claude/commands and from .claude/commands under
    // the given folder (or the resolved working folder), named by relative path with ':'.
    private IEnumerable<(string key, string label)> DiscoverCustomCommands(string workDir)
    {
        var roots = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "commands") };
        // If workDir is blank or doesn't exist, the folder from ResolveCwd is used instead.
        var proj = !string.IsNullOrWhiteSpace(workDir) && Directory.Exists(workDir) ? workDir : ResolveCwd();
        if (!string.IsNullOrWhiteSpace(proj)) roots.Add(Path.Combine(proj, ".claude", "commands"));
        // seen spans both roots and the user-global folder is scanned first. A project command
        // with the same name as a global one is therefore dropped.
        var seen = new HashSet<string>();
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            string[] files;
            try { files = Directory.GetFiles(root, "*.md", SearchOption.AllDirectories); }
            catch { continue; }
            foreach (var f in files)
            {
                // The key comes from the relative path without ".md": "<root>\git\commit.md"
                // becomes "git:commit". The key also serves as the label.
                var rel = f.Substring(root.Length).TrimStart('\\', '/');
                rel = rel.Substring(0, rel.Length - 3);
                var name = rel.Replace('\\', ':').Replace('/', ':');
                if (string.IsNullOrWhiteSpace(name) || !seen.Add(name)) continue;
                yield return (name, name);
            }
        }
    }

    private void PushCmdMenu(WebView2CompositionControl? view, MenuState? overrideState, string workDir)
    {
        if (view?.CoreWebView2 == null) return;
        var state = ActiveMenuState(overrideState);
        // The page receives every command together with the enabled set, not just the enabled
        // ones.
        var payload = JsonSerializer.Serialize(new {
            applyAll = _menuApplyAll,
            commands = BuildMenuCommands(state, workDir),
            enabled = state.enabled.ToList()
        });
        view.CoreWebView2.ExecuteScriptAsync("window.setCmdMenu && window.setCmdMenu(" + payload + ")");
    }

    /// <summary>Render every pane's menu, each against its own workdir. Used when the shared state changes.</summary>
    private void PushCmdMenuAll()
    {
        PushCmdMenu(termWeb, _mainMenu, _cfgWorkDir);
        foreach (var info in _extraTerms) PushCmdMenu(info.View, info.Menu, info.WorkDir);
    }

    private void RunMenuCmd(ConPtySession? pty, string cmd)
    {
        if (pty is null || string.IsNullOrWhiteSpace(cmd)) return;
        try { pty.Write(Esc.ToString()); } catch { }      // dismiss any open overlay
        // The command is written 150 ms after the Escape rather than with it, so it arrives after
        // the overlay has been dismissed. The timer stops on its first tick, so it fires once.
        var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        t.Tick += (s, e) => { t.Stop(); try { pty.Write(cmd + "\r"); } catch { } };
        t.Start();
    }

    /// <summary>Lazily create an independent override state for the main pane (<paramref name="isMain"/>) or
    /// the pane <paramref name="info"/>. Seeded from the global state so turning Apply-to-all off keeps the
    /// order and enabled set the user was already seeing. Called before any write to the override.</summary>
    private MenuState GetOrCreateOverride(bool isMain, TermInfo? info)
    {
        var state = isMain ? _mainMenu : info?.Menu;
        if (state is null)
        {
            EnsureMenuLoaded();
            state = new MenuState { order = new List<string>(_menuGlobal.order), enabled = new HashSet<string>(_menuGlobal.enabled) };
            if (isMain) _mainMenu = state;
            else if (info != null) info.Menu = state;
        }
        return state;
    }

    /// <summary>Apply a checkbox change and re-render. Under apply-to-all it's global and
    /// we repaint EVERY pane; otherwise only the pane you're looking at, against ITS own state.</summary>
    private void MenuToggle(string key, bool on, bool isMain, TermInfo? info, WebView2CompositionControl? view, string workDir)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        EnsureMenuLoaded();
        var state = _menuApplyAll ? _menuGlobal : GetOrCreateOverride(isMain, info);
        // Enabling a key that isn't in the order appends it at the end. Disabling keeps its
        // position, so re-enabling restores it.
        if (on) { state.enabled.Add(key); if (!state.order.Contains(key)) state.order.Add(key); }
        else state.enabled.Remove(key);
        if (_menuApplyAll) { SaveMenuConfig(); PushCmdMenuAll(); }
        else PushCmdMenu(view, state, workDir);
    }

    private void MenuReorder(List<string>? order, bool isMain, TermInfo? info, WebView2CompositionControl? view, string workDir)
    {
        // An empty list is ignored rather than clearing the order. Keys absent from a new order
        // sort after it by label.
        if (order == null || order.Count == 0) return;
        EnsureMenuLoaded();
        var state = _menuApplyAll ? _menuGlobal : GetOrCreateOverride(isMain, info);
        state.order = order;
        if (_menuApplyAll) { SaveMenuConfig(); PushCmdMenuAll(); }
        else PushCmdMenu(view, state, workDir);
    }

    private void MenuApplyAll(bool on)
    {
        EnsureMenuLoaded();
        _menuApplyAll = on;
        SaveMenuConfig();                       // applyAll is a global preference, always persisted
        // Turning apply-to-all off leaves existing overrides as they were; panes without one keep
        // rendering the global state.
        PushCmdMenuAll();                       // re-render everywhere
    }

    private static List<string> ReadStringArray(JsonElement root, string prop)
    {
        var list = new List<string>();
        // A missing or non-array property gives an empty list. Non-string elements and empty
        // strings are skipped.
        if (root.TryGetProperty(prop, out var e) && e.ValueKind == JsonValueKind.Array)
            foreach (var x in e.EnumerateArray()) if (x.ValueKind == JsonValueKind.String) { var s = x.GetString(); if (!string.IsNullOrEmpty(s)) list.Add(s!); }
        return list;
    }

    private static void LogDiag(string msg)
    {
        try
        {
            var d = Path.Combine(Path.GetTempPath(), "ClaudeSpeak");
            Directory.CreateDirectory(d);
            // One file per host in %TEMP%\ClaudeSpeak, stamped with local time on a 12-hour clock.
            // Write failures are swallowed so logging never throws.
            File.AppendAllText(Path.Combine(d, "diag-" + HostKey() + ".txt"), DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss tt") + "  " + msg + "\r\n");
        }
        catch { }
    }
}
