/*
 * Builds the bottom-bar pieces of the WPF control and the settings behind them. It restyles a
 * TabControl with templates parsed from XAML strings, and makes small clickable glyph icons that
 * turn white on hover. It opens session settings for a new numbered terminal tab. It also loads
 * the SMTP config from the protected dat file, moving a plaintext json into it first, and writes a
 * sample json. Finally it builds the command menu: built-in and custom commands get unique keys
 * and are sorted by a saved order, with the rest sorted by label.
 */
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

        // Short folder name of a work directory.
        static string FolderTag(string workDir)
        {
            // Blank input gives "". Trailing separators are trimmed first, so "C:\work\proj\"
            // yields "proj" rather than an empty name. A path DirectoryInfo rejects makes the
            // catch return the input unchanged.
            if (string.IsNullOrWhiteSpace(workDir)) return "";
            try { return new DirectoryInfo(workDir.TrimEnd('\\', '/')).Name; }
            catch { return workDir; }
        }

        /// <summary>
        /// Themes the bottom tab strip (dark background, blue underline on the selected tab) and wraps
        /// the tabs in a horizontally-scrolling panel with ‹› chevrons pinned to the panel edges
        /// (visible only when there's overflow).
        /// </summary>
        static void StyleBottomTabs(TabControl tabs)
        {
            // One try covers every step, so a parse failure partway through leaves the earlier
            // assignments in place and the rest of the default look, with no error raised.
            try
            {
                // The tab strip is at least as wide as the scroll viewport.
                var pf = new FrameworkElementFactory(typeof(TabStripPanel));
                // MinWidth is bound to the enclosing ScrollViewer's ViewportWidth. With a few tabs
                // the panel still fills the viewport, and with many it grows wider than the
                // viewport, so the strip can scroll.
                pf.SetBinding(FrameworkElement.MinWidthProperty, new Binding("ViewportWidth")
                { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ScrollViewer) } });
                // The template is sealed before it is assigned, so it can no longer be changed
                // once it is shared with the TabControl.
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
                // The XAML string carries its own xmlns declarations, which XamlReader.Parse needs
                // to resolve the element names. WireTabScroll is hooked to Loaded so it runs after
                // this template has been applied and its PART_ elements exist.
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
                // The style applies to every TabItem. The selected tab gets a 2-pixel bottom
                // border and a lighter background. The mouse-over trigger is listed after
                // IsSelected, and in WPF the later trigger wins, so hovering over the selected tab
                // shows the hover background.
                tabs.ItemContainerStyle = (Style)XamlReader.Parse(itemXaml);
            }
            catch { }
        }

        /// <summary>
        /// pathData is in WPF path mini-language. Geometry.Parse throws on bad data, and nothing
        /// here catches that, so the exception reaches the caller.
        /// </summary>
        FrameworkElement MakeBottomBarIcon(string pathData, string tip, Action onClick, bool stroke = false)
        {
            // Filled glyph, or a round-pen outline when stroke is set.
            var path = new System.Windows.Shapes.Path { Data = Geometry.Parse(pathData), Stretch = Stretch.Uniform };
            if (stroke)
            {
                path.Stroke = Brushes.Gray;
                // The thickness is in the geometry's own units. The Viewbox then scales the path
                // and its pen down to the 18-unit glyph together.
                path.StrokeThickness = 34;
                path.StrokeLineJoin = PenLineJoin.Round;
                path.StrokeStartLineCap = path.StrokeEndLineCap = PenLineCap.Round;
            }
            else path.Fill = Brushes.Gray;
            var sz = 18.0;
            var glyph = new Viewbox { Width = sz, Height = sz, Child = path };
            // A Transparent background, unlike a null one, makes the whole padded area
            // hit-testable, so clicks and hover register between the glyph's strokes.
            var pad = new Border { Child = glyph, Background = Brushes.Transparent,
                Padding = new Thickness(9, 6, 9, 6), Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Stretch, ToolTip = tip };
            // tint writes to Stroke or Fill to match the way the glyph was painted above, so hover
            // recolours the visible part.
            void tint(Brush b) { if (stroke) path.Stroke = b; else path.Fill = b; }
            // Marking the event handled stops it from bubbling up to parent elements after onClick
            // runs.
            pad.MouseLeftButtonUp += (s, e) => { e.Handled = true; onClick(); };
            pad.MouseEnter += (s, e) => tint(Brushes.White);
            pad.MouseLeave += (s, e) => tint(Brushes.Gray);
            return pad;
        }

        // Opens the session settings for a new "Claude N" tab, from the active terminal's view
        // (or the main terminal's view when the active one isn't ready).
        void OpenNewSessionHost()
        {
            // ActiveTermView may return null or a view whose CoreWebView2 is not yet initialised;
            // both cases fall back to termWeb.
            var v = ActiveTermView();
            if (v?.CoreWebView2 == null) v = termWeb;   // no ready view: build off the main view
            // The number is the extra-terminal count plus two. With no extra terminals the new tab
            // is titled "Claude 2", and with three it is "Claude 5".
            OpenSessionSettings(v, "", false, null, 0, true,
                "Claude " + (_extraTerms.Count + 2));
        }

        // Load config from smtp.dat, migrating a legacy plaintext smtp.json (encrypt + delete).
        static SmtpConfig LoadSmtpConfig()
        {
            try
            {
                // If a json file exists, it is encrypted into the dat path on every call before
                // anything is read.
                var jsonPath = SmtpJsonPath(); var datPath = SmtpDatPath();
                if (File.Exists(jsonPath))
                {
                    try
                    {
                        // When Protect yields null, nothing is written and the json stays, so the
                        // move is tried again on the next call.
                        var enc = Protect(File.ReadAllBytes(jsonPath));
                        if (enc != null) { Directory.CreateDirectory(SmtpDir()); File.WriteAllBytes(datPath, enc); }
                        // The json is deleted only after the dat write succeeded. If the write
                        // throws, the inner catch leaves the json in place.
                        if (enc != null) try { File.Delete(jsonPath); } catch { }   // don't leave a plaintext copy behind
                    }
                    catch { /* keep plaintext readable; retry next call */ }
                }
                // No dat file means no config, and the caller gets null just as for a broken one.
                if (!File.Exists(datPath)) return null;
                var plain = Unprotect(File.ReadAllBytes(datPath));
                if (plain == null) return null;
                // With case-insensitive matching, "Host" and "host" in the json both fill the host
                // field.
                var cfg = JsonSerializer.Deserialize<SmtpConfig>(Encoding.UTF8.GetString(plain),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // host and to are required. A config missing either one is reported as null, the
                // same as no config at all.
                if (cfg == null || string.IsNullOrWhiteSpace(cfg.host) || string.IsNullOrWhiteSpace(cfg.to)) return null;
                // A blank from falls back to user, then to to. With user "a@x" it becomes "a@x";
                // with user also blank it copies to.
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
                // An existing sample is never overwritten, so edits made to it survive repeated
                // calls.
                if (File.Exists(sample)) return;
                var sampleCfg = new SmtpConfig
                {
                    host = "smtp.yourserver.com", port = 587, ssl = true,
                    user = "user@yourdomain.com", password = "", from = "no-reply@reports.example",
                    to = "support@reports.example"
                };
                // The sample is written indented so it is easy to edit by hand.
                File.WriteAllText(sample, JsonSerializer.Serialize(sampleCfg, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }

        // Full command list: the built-ins, then the discovered custom commands, sorted by the
        // saved order with the rest by label A→Z.
        List<object> BuildMenuCommands(MenuState state, string workDir)
        {
            // byKey maps each unique key to its label, and keys keeps insertion order for the sort
            // below.
            var byKey = new Dictionary<string, string>();
            var keys = new List<string>();
            // Repeated keys get a numeric suffix. A second "review" becomes "review2"; a third
            // finds "review2" taken and becomes "review3".
            void add(string key, string label) { string k = key; int n = 2; while (byKey.ContainsKey(k)) k = key + n++; byKey[k] = label; keys.Add(k); }
            // Built-ins are added first, so they keep their bare keys and a custom command with
            // the same name takes the suffix.
            foreach (var b in MenuBuiltins) add(b, Titleize(b));
            foreach (var (d, p) in DiscoverCustomCommands(workDir))
                add(d, p);
            var rank = new Dictionary<string, int>();
            // If a key appears more than once in the saved order, its first position counts. Saved
            // keys that no longer exist simply never match anything.
            for (int i = 0; i < state.order.Count; i++) if (!rank.ContainsKey(state.order[i])) rank[state.order[i]] = i;
            // Two ranked keys compare by saved position, and a ranked key comes before an unranked
            // one. Unranked keys compare by label, ignoring case. With order ["b"] and labels A,
            // b, C, the result is b, A, C.
            keys.Sort((a, b) => { bool ai = rank.TryGetValue(a, out var ra), bi = rank.TryGetValue(b, out var rb); if (ai && bi) return ra.CompareTo(rb); if (ai) return -1; if (bi) return 1; return string.Compare(byKey[a], byKey[b], StringComparison.OrdinalIgnoreCase); });
            // Each entry becomes an anonymous object with key and label. The lookup always finds
            // the label, because every key in keys was added to byKey.
            return keys.Select(k => (object)new { key = k, label = (byKey.TryGetValue(k, out var l) ? l : k) }).ToList();
        }

    }
}
