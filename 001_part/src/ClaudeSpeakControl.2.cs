using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;
using WinForms = System.Windows.Forms;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ClaudeSpeak
{
    public partial class ClaudeSpeakControl : UserControl
    {
        bool HandleSessionDrawerMsg(string type, JsonElement root)
        {
            switch (type)
            {
                case "drawerOpened":                // drawer just revealed: re-fit the visible terminal
                    NudgeViewLayout(ActiveTermView());
                    return true;
                case "sessionsList":                // refresh this tab's drawer
                {
                    string w = root.TryGetProperty("workDir", out var wdEl) ? (wdEl.GetString() ?? "") : "";
                    PushSessionList(string.IsNullOrWhiteSpace(w) ? _cfgWorkDir : w);
                    return true;
                }
                case "deleteLedger":                // drop the speak ledger only
                {
                    string sid = root.TryGetProperty("sid", out var d1) ? (d1.GetString() ?? "") : "";
                    string w = root.TryGetProperty("workDir", out var dw) ? (dw.GetString() ?? "") : "";
                    RemoveSpeakLedger(sid);
                    PushSessionList(string.IsNullOrWhiteSpace(w) ? _cfgWorkDir : w);
                    return true;
                }
                case "deleteSession":               // delete the session transcript
                {
                    string sid = root.TryGetProperty("sid", out var d2) ? (d2.GetString() ?? "") : "";
                    string w = root.TryGetProperty("workDir", out var dw) ? (dw.GetString() ?? "") : "";
                    string wd = string.IsNullOrWhiteSpace(w) ? _cfgWorkDir : w;
                    DeleteSessionTranscript(wd, sid);
                    PushSessionList(wd);
                    return true;
                }
                case "pickSessionFolder":           // native folder browse
                    RunOnUi(() => PickSessionFolderNative());
                    return true;
                case "openSessionTab":              // drawer row: resume that chat in a tab (ignored without a sid)
                {
                    string sid = root.TryGetProperty("sid", out var d3) ? (d3.GetString() ?? "") : "";
                    string name = root.TryGetProperty("name", out var dn) ? (dn.GetString() ?? "") : "";
                    string folder = root.TryGetProperty("workDir", out var df) ? (df.GetString() ?? "") : "";
                    if (!string.IsNullOrWhiteSpace(sid))
                        RunOnUi(() => DisplayUtil.OpenSession(sid, string.IsNullOrWhiteSpace(name) ? "Session" : name, folder));
                    return true;
                }
            }
            return false;
        }

        // Short folder name of a work directory.
        static string FolderTag(string workDir)
        {
            if (string.IsNullOrWhiteSpace(workDir)) return "";
            try { return new DirectoryInfo(workDir.TrimEnd('\\', '/')).Name; }
            catch { return workDir; }
        }

        // Bottom-bar TabControl: a scrolling tab strip with ‹ › arrows on the right and a
        // left-side slot for bar buttons.
        static void StyleBottomTabs(TabControl tabs)
        {
            try
            {
                // The tab strip is at least as wide as the scroll viewport.
                var pf = new FrameworkElementFactory(typeof(TabStripPanel));
                pf.SetBinding(FrameworkElement.MinWidthProperty, new Binding("ViewportWidth")
                { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ScrollViewer) } });
                var tabStripDef = new ItemsPanelTemplate(pf); tabStripDef.Seal();
                tabs.ItemsPanel = tabStripDef;

                // Custom template: LEFT button slot (PART_LeftButtons), the ‹ › arrows docked right,
                // the scrolling tab strip in between, and the selected content below.
                string tmpl =
                  """
                  <ControlTemplate TargetType="TabControl" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
                    <Grid Background="#FF1B1B1B">
                      <Grid.Resources>
                        <Style x:Key="arrowBtn" TargetType="RepeatButton">
                          <Setter Property="Width" Value="22"/>
                          <Setter Property="Background" Value="#FF1B1B1B"/>
                          <Setter Property="Foreground" Value="#FFCCCCCC"/>
                          <Setter Property="Cursor" Value="Hand"/>
                          <Setter Property="FontSize" Value="16"/>
                          <Setter Property="Template">
                            <Setter.Value>
                              <ControlTemplate TargetType="RepeatButton">
                                <Border x:Name="abd" Background="{TemplateBinding Background}">
                                  <ContentPresenter HorizontalAlignment="Center" VerticalAlignment="Center"/>
                                </Border>
                                <ControlTemplate.Triggers>
                                  <Trigger Property="IsMouseOver" Value="True"><Setter TargetName="abd" Property="Background" Value="#FF2A2A2A"/></Trigger>
                                  <Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.3"/></Trigger>
                                </ControlTemplate.Triggers>
                              </ControlTemplate>
                            </Setter.Value>
                          </Setter>
                        </Style>
                      </Grid.Resources>
                      <Grid.RowDefinitions>
                        <RowDefinition Height="Auto"/>
                        <RowDefinition Height="*"/>
                      </Grid.RowDefinitions>
                      <DockPanel Grid.Row="0" LastChildFill="True" MinHeight="34">
                        <StackPanel x:Name="PART_LeftButtons" DockPanel.Dock="Left" Orientation="Horizontal" VerticalAlignment="Stretch"/>
                        <RepeatButton x:Name="PART_ScrollRight" DockPanel.Dock="Right" Style="{StaticResource arrowBtn}" Content="›"/>
                        <RepeatButton x:Name="PART_ScrollLeft" DockPanel.Dock="Right" Style="{StaticResource arrowBtn}" Content="‹"/>
                        <ScrollViewer x:Name="PART_TabScroll" HorizontalScrollBarVisibility="Hidden" VerticalScrollBarVisibility="Disabled">
                          <ItemsPresenter/>
                        </ScrollViewer>
                      </DockPanel>
                      <Border Grid.Row="1" Background="#FF1E1E1E"><ContentPresenter ContentSource="SelectedContent"/></Border>
                    </Grid>
                  </ControlTemplate>
                  """;
                tabs.Template = (ControlTemplate)XamlReader.Parse(tmpl);
                tabs.Loaded += (s, e) => WireTabScroll(tabs);
                string itemXaml =
                  "<Style TargetType=\"TabItem\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\">"
                  + "<Setter Property=\"Foreground\" Value=\"#FFDDDDDD\"/>"
                  + "<Setter Property=\"HorizontalContentAlignment\" Value=\"Stretch\"/>"
                  + "<Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"TabItem\">"
                  + "<Border x:Name=\"bd\" BorderThickness=\"0,0,0,2\" BorderBrush=\"Transparent\" Background=\"#FF1B1B1B\">"
                  + "<ContentPresenter ContentSource=\"Header\" HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" Margin=\"4,8\"/>"
                  + "</Border><ControlTemplate.Triggers>"
                  + "<Trigger Property=\"IsSelected\" Value=\"True\"><Setter TargetName=\"bd\" Property=\"BorderBrush\" Value=\"#FF0A84FF\"/><Setter TargetName=\"bd\" Property=\"Background\" Value=\"#FF252526\"/></Trigger>"
                  + "<Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter TargetName=\"bd\" Property=\"Background\" Value=\"#FF2A2A2A\"/></Trigger>"
                  + "</ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>";
                tabs.ItemContainerStyle = (Style)XamlReader.Parse(itemXaml);
            }
            catch { }
        }

        // Hook the template's scroll buttons and the mouse wheel; disable an arrow at its end.
        static void WireTabScroll(TabControl tabs)
        {
            try
            {
                var sv = tabs.Template.FindName("PART_TabScroll", tabs) as ScrollViewer;
                var left = tabs.Template.FindName("PART_ScrollLeft", tabs) as RepeatButton;
                var right = tabs.Template.FindName("PART_ScrollRight", tabs) as RepeatButton;
                if (sv == null || left == null || right == null) return;
                if ((left.Tag as string) == "wired") return; left.Tag = "wired";

                left.Click += (s, e) => { var d = Math.Max(24, sv.ViewportWidth - 60); sv.ScrollToHorizontalOffset(sv.HorizontalOffset - d); };
                right.Click += (s, e) => { var d = Math.Max(24, sv.ViewportWidth - 60); sv.ScrollToHorizontalOffset(sv.HorizontalOffset + d); };
                sv.PreviewMouseWheel += (s, e) => { if (e.Delta != 0) { sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta / 1.5); e.Handled = true; } };
                sv.ScrollChanged += (s, e) => Apply();
                sv.SizeChanged += (s, e) => Apply();
                Apply();

                // fade the off-screen ends
                void Apply()
                {
                    left.IsEnabled = sv.HorizontalOffset > 0.5;
                    right.IsEnabled = sv.HorizontalOffset < sv.ScrollableWidth - 0.5;
                }
            }
            catch { }
        }

        // Left-side bar buttons, added to the template's PART_LeftButtons strip.
        void InsertBottomBarButtons()
        {
            if (_bottomBtnsAdded) return;
            try
            {
                _bottomTabs.ApplyTemplate();
                var sp = _bottomTabs.Template?.FindName("PART_LeftButtons", _bottomTabs) as StackPanel;
                if (sp is null) return;
                _bottomBtnsAdded = true;
                sp.Children.Add(MakeBottomBarIcon("M256 150 L256 188 M226 150 L286 150 M121 350 A135 135 0 1 1 391 350 A135 135 0 1 1 121 350 M256 350 L205 350 M256 350 L300 312 M92 300 L52 345 L92 390 M420 300 L460 345 L420 390", "Sessions (resume / reopen)", OpenSessionsDrawerHost, stroke: true));
                sp.Children.Add(MakeBottomBarIcon("M14 2H6a2 2 0 0 0-2 2v16a2 2 0 0 0 2 2h12a2 2 0 0 0 2-2V8l-6-6zm2 14h-3v3h-2v-3H8v-2h3v-3h2v3h3v2zM13 9V3.5L18.5 9H13z", "New Session", OpenNewSessionHost));
            }
            catch { }
        }

        FrameworkElement MakeBottomBarIcon(string pathData, string tip, Action onClick, bool stroke = false)
        {
            // Filled glyph, or a round-pen outline when stroke is set.
            var path = new System.Windows.Shapes.Path { Data = Geometry.Parse(pathData), Stretch = Stretch.Uniform };
            if (stroke)
            {
                path.Stroke = Brushes.Gray;
                path.StrokeThickness = 34;
                path.StrokeLineJoin = PenLineJoin.Round;
                path.StrokeStartLineCap = path.StrokeEndLineCap = PenLineCap.Round;
            }
            else path.Fill = Brushes.Gray;
            var sz = 18.0;
            var glyph = new Viewbox { Width = sz, Height = sz, Child = path };
            var pad = new Border { Child = glyph, Background = Brushes.Transparent,
                Padding = new Thickness(9, 6, 9, 6), Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Stretch, ToolTip = tip };
            void tint(Brush b) { if (stroke) path.Stroke = b; else path.Fill = b; }
            pad.MouseLeftButtonUp += (s, e) => { e.Handled = true; onClick(); };
            pad.MouseEnter += (s, e) => tint(Brushes.White);
            pad.MouseLeave += (s, e) => tint(Brushes.Gray);
            return pad;
        }

        // Opens the sessions drawer in the active terminal's view.
        void OpenSessionsDrawerHost()
        {
            var v = ActiveTermView();
            v?.CoreWebView2?.ExecuteScriptAsync("window.openSessionsDrawer && window.openSessionsDrawer()");
        }

        // Opens the session settings for a new "Claude N" tab, from the active terminal's view
        // (or the main terminal's view when the active one isn't ready).
        void OpenNewSessionHost()
        {
            var v = ActiveTermView();
            if (v?.CoreWebView2 == null) v = termWeb;   // no ready view: build off the main view
            OpenSessionSettings(v, "", false, null, 0, true,
                "Claude " + (_extraTerms.Count + 2));
        }

        // One-time async initialization; a failure is logged and allows another attempt.
        async Task OnLoadedAsync()
        {
            if (_initialized) return;
            _initialized = true;
            try { await InitializeAsync(); } catch (Exception ex) { _initialized = false; LogDiag("init failed: " + ex); }
        }
        // Runs the call on the WPF dispatcher thread.
        T RunOnUi<T>(Func<T> func)
        {
            if (!Dispatcher.CheckAccess()) return Dispatcher.Invoke(func);
            return func();
        }
        void RunOnUi(Action action) => RunOnUi<bool>(() => { action(); return true; });
        // Fire-and-forget marshal (no block / no result) for background threads.
        void PostToUi(Action action) => Dispatcher.InvokeAsync(action);

        // ---- SMTP (email a bug report) -----------------------------------------
        static string SmtpDir() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ClaudeSpeak");
        static string SmtpJsonPath() => Path.Combine(SmtpDir(), "smtp.json");   // legacy plaintext
        static string SmtpDatPath() => Path.Combine(SmtpDir(), "smtp.dat");     // DPAPI-encrypted

        static byte[] Protect(byte[] data) { try { return ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser); } catch { return null; } }
        static byte[] Unprotect(byte[] data) { try { return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser); } catch { return null; } }

        // Load config from smtp.dat, migrating a legacy plaintext smtp.json (encrypt + delete).
        static SmtpConfig LoadSmtpConfig()
        {
            try
            {
                var jsonPath = SmtpJsonPath(); var datPath = SmtpDatPath();
                if (File.Exists(jsonPath))
                {
                    try
                    {
                        var enc = Protect(File.ReadAllBytes(jsonPath));
                        if (enc != null) { Directory.CreateDirectory(SmtpDir()); File.WriteAllBytes(datPath, enc); }
                        try { File.Delete(jsonPath); } catch { }   // don't leave a plaintext copy behind
                    }
                    catch { /* keep plaintext readable; retry next call */ }
                }
                if (!File.Exists(datPath)) return null;
                var plain = Unprotect(File.ReadAllBytes(datPath));
                if (plain == null) return null;
                var cfg = JsonSerializer.Deserialize<SmtpConfig>(Encoding.UTF8.GetString(plain),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (cfg == null || string.IsNullOrWhiteSpace(cfg.host) || string.IsNullOrWhiteSpace(cfg.to)) return null;
                if (string.IsNullOrWhiteSpace(cfg.from)) cfg.from = string.IsNullOrWhiteSpace(cfg.user) ? cfg.to : cfg.user;
                return cfg;
            }
            catch { return null; }
        }

        // Writes a plaintext sample config for the user to fill in.
        static void WriteSmtpSample()
        {
            try
            {
                Directory.CreateDirectory(SmtpDir());
                var sample = Path.Combine(SmtpDir(), "smtp.sample.json");
                if (File.Exists(sample)) return;
                var sampleCfg = new SmtpConfig
                {
                    host = "smtp.yourserver.com", port = 587, ssl = true,
                    user = "user@yourdomain.com", password = "", from = "no-reply@reports.example",
                    to = "support@reports.example"
                };
                File.WriteAllText(sample, JsonSerializer.Serialize(sampleCfg, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        // Sends a bug report / feature request by email, off the UI thread, reporting back.
        void SubmitReport(string kind, string name, string company, string email, string description, bool includeFiles)
        {
            var cfg = LoadSmtpConfig();
            if (cfg is null)
            {
                WriteSmtpSample();   // template for the admin on first miss; an existing sample is left untouched
                PushReportResult(false, "Email isn't configured yet. Fill in " + SmtpJsonPath() + " (it will be encrypted on first send).");
                return;
            }
            var isBug = !string.Equals(kind, "feature", StringComparison.OrdinalIgnoreCase);
            var ver = GetType().Assembly.GetName().Version?.ToString() ?? "?";
            var dir = _dir;
            _ = Task.Run(() =>
            {
                try
                {
                    using var msg = new MailMessage();
                    msg.From = new MailAddress(cfg.from, "Claude Speak");
                    msg.To.Add(cfg.to);
                    try { msg.ReplyToList.Add(new MailAddress(email, name)); } catch { }
                    msg.Subject = (isBug ? "Claude Speak Bug Report" : "Claude Speak Feature Request") + (string.IsNullOrWhiteSpace(name) ? "" : " - " + name);
                    var sb = new StringBuilder();
                    sb.AppendLine("Type: " + (isBug ? "Bug" : "Feature Request"));
                    sb.AppendLine("Name: " + name);
                    if (!string.IsNullOrWhiteSpace(company)) sb.AppendLine("Company: " + company);
                    sb.AppendLine("Email: " + email);
                    sb.AppendLine("Version: " + ver + " (" + HostKey() + ")");
                    sb.AppendLine();
                    sb.AppendLine(description);
                    msg.Body = sb.ToString();
                    if (isBug && includeFiles && Directory.Exists(dir))
                        foreach (var f in Directory.GetFiles(dir, "*.txt"))
                            try { msg.Attachments.Add(new Attachment(f)); } catch { }
                    using var smtp = new SmtpClient(cfg.host, cfg.port) { EnableSsl = cfg.ssl };
                    if (!string.IsNullOrEmpty(cfg.user)) smtp.Credentials = new NetworkCredential(cfg.user, cfg.password);
                    smtp.Send(msg);
                    PostToUi(() => PushReportResult(true, "Sent - thank you!"));
                }
                catch (Exception ex) { PostToUi(() => PushReportResult(false, "Send failed: " + ex.Message)); }
            });
        }
        void PushReportResult(bool ok, string message)
        {
            if (web?.CoreWebView2 == null) return;
            web.CoreWebView2.ExecuteScriptAsync("window.reportResult && window.reportResult(" + (ok ? "true" : "false") + ", " + JsonSerializer.Serialize(message) + ")");
        }

        // ---- Command-menu config (which commands are enabled, and their order) --
        static string MenuConfigPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeSpeak", "menu.json");
        static string Titleize(string key)
        {
            if (MenuLabelOverrides.TryGetValue(key, out var l)) return l;
            var parts = key.Split('-'); for (int i = 0; i < parts.Length; i++) if (parts[i].Length > 0) parts[i] = char.ToUpperInvariant(parts[i][0]) + parts[i].Substring(1);
            return string.Join(" ", parts);
        }
        void EnsureMenuLoaded()
        {
            if (_menuLoaded) return; _menuLoaded = true;
            try
            {
                var p = MenuConfigPath();
                if (File.Exists(p))
                {
                    var c = JsonSerializer.Deserialize<MenuCfg>(File.ReadAllText(p), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (c is not null) { _menuApplyAll = c.applyAll; _menuGlobal.order = c.order ?? new(); _menuGlobal.enabled = new HashSet<string>(c.enabled ?? new()); }
                }
            }
            catch { }
            if (_menuGlobal.order.Count == 0) _menuGlobal.order = MenuBuiltins.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();   // built-in A→Z
            if (_menuGlobal.enabled.Count == 0) _menuGlobal.enabled = new HashSet<string>(MenuDefault);
        }
        void SaveMenuConfig()
        {
            try { var p = MenuConfigPath(); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, JsonSerializer.Serialize(new MenuCfg { applyAll = _menuApplyAll, order = _menuGlobal.order, enabled = _menuGlobal.enabled.ToList() })); }
            catch { }
        }
        // Effective menu for a terminal: the shared one when it applies to all, else the
        // terminal's own override when set, else the shared one.
        MenuState ActiveMenuState(MenuState overrideState) { EnsureMenuLoaded(); return _menuApplyAll ? _menuGlobal : (overrideState ?? _menuGlobal); }

        // Full command list: the built-ins, then the discovered custom commands, sorted by the
        // saved order with the rest by label A→Z.
        List<object> BuildMenuCommands(MenuState state, string workDir)
        {
            var byKey = new Dictionary<string, string>();
            var keys = new List<string>();
            void add(string key, string label) { string k = key; int n = 2; while (byKey.ContainsKey(k)) k = key + n++; byKey[k] = label; keys.Add(k); }
            foreach (var b in MenuBuiltins) add(b, Titleize(b));
            foreach (var (d, p) in DiscoverCustomCommands(workDir))
                add(d, p);
            var rank = new Dictionary<string, int>();
            for (int i = 0; i < state.order.Count; i++) if (!rank.ContainsKey(state.order[i])) rank[state.order[i]] = i;
            keys.Sort((a, b) => { bool ai = rank.TryGetValue(a, out var ra), bi = rank.TryGetValue(b, out var rb); if (ai && bi) return ra.CompareTo(rb); if (ai) return -1; if (bi) return 1; return string.Compare(byKey[a], byKey[b], StringComparison.OrdinalIgnoreCase); });
            return keys.Select(k => (object)new { key = k, label = (byKey.TryGetValue(k, out var l) ? l : k) }).ToList();
        }
        // Custom commands from the user-global ~/.claude/commands and from .claude/commands under
        // the given folder (or the resolved working folder), named by relative path with ':'.
        IEnumerable<(string Key, string Label)> DiscoverCustomCommands(string workDir)
        {
            var roots = new List<string> { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "commands") };
            var root2 = (!string.IsNullOrWhiteSpace(workDir) && Directory.Exists(workDir)) ? workDir : ResolveCwd();
            if (!string.IsNullOrWhiteSpace(root2)) roots.Add(Path.Combine(root2, ".claude", "commands"));
            var seen = new HashSet<string>();
            foreach (var root in roots)
            {
                if (!Directory.Exists(root)) continue;
                string[] files; try { files = Directory.GetFiles(root, "*.md", SearchOption.AllDirectories); } catch { continue; }
                foreach (var f in files)
                {
                    var rel = f.Substring(root.Length).TrimStart('\\', '/');
                    rel = rel.Substring(0, rel.Length - 3);
                    var label = rel.Replace('\\', ':').Replace('/', ':');
                    if (!string.IsNullOrWhiteSpace(label) && seen.Add(label)) yield return (label, label);
                }
            }
        }
        void PushCmdMenu(WebView2 view, MenuState overrideState, string workDir)
        {
            if (view?.CoreWebView2 == null) return;
            var s = ActiveMenuState(overrideState);
            var payload = JsonSerializer.Serialize(new { applyAll = _menuApplyAll, commands = BuildMenuCommands(s, workDir), enabled = s.enabled.ToList() });
            view.CoreWebView2.ExecuteScriptAsync("window.setCmdMenu && window.setCmdMenu(" + payload + ")");
        }

        void PushCmdMenuAll()
        {
            PushCmdMenu(termWeb, _mainMenu, _cfgWorkDir);
            foreach (var info in _extraTerms) PushCmdMenu(info.View, info.Menu, info.WorkDir);
        }

        void RunMenuCmd(ConPtySession pty, string cmd)
        {
            if (pty == null || string.IsNullOrWhiteSpace(cmd)) return;
            try { pty.Write("\x1b"); } catch { }
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
            t.Tick += (s, e) => { t.Stop(); try { pty.Write(cmd + "\r"); } catch { } };
            t.Start();
        }
    }
}
