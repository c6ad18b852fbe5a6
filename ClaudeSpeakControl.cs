/*
 * Builds a three-row WPF layout: an editor WebView on top, a splitter, and a tab strip whose first
 * tab hosts the terminal WebView, with a collapsed overlay view sharing the bottom row. The
 * constructor puts the user-local bin folder on the process PATH, gives every WebView creation
 * properties tied to one per-host data folder, loads saved session state, and wires up load,
 * visibility and mouse handlers. A tunneling mouse handler records the last clicked WebView, and
 * DispatchNavKey sends key codes into that view's script, falling back to the editor view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Speech.Recognition;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MSTask = System.Threading.Tasks.Task;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Threading;

namespace ClaudeSpeak
{
    /// <summary>
    /// Reusable Claude Speak panel: ConPTY Claude terminal + speech detection.
    /// Hosted in the VS tool window.
    /// </summary>
    public partial class ClaudeSpeakControl : UserControl
    {
        /// <summary>
        /// Overlay for the bottom row; it starts collapsed and sits below the tab headers.
        /// </summary>
        private readonly Microsoft.Web.WebView2.Wpf.WebView2CompositionControl _emptyView = new Microsoft.Web.WebView2.Wpf.WebView2CompositionControl();
        private WebView2CompositionControl _resumeLastView;
        /// <summary>
        /// The factory is bound to this collection, so tasks started through _uiPostFactory are
        /// tracked here and can be joined together.
        /// </summary>
        private readonly JoinableTaskCollection _uiPosts;
        private readonly JoinableTaskFactory _uiPostFactory;
        /// <summary>
        /// Null until the first click into a WebView; readers treat null as the editor view.
        /// </summary>
        private WebView2CompositionControl _activeWebView;
        private WebView2CompositionControl _sttActiveView;

        // Cache-buster derived from the file's timestamp: changes whenever the page is redeployed,
        // so the WebViews always reload new HTML/script content instead of serving a cached copy.
        private static string CacheBust(string path)
        {
            // Returns "?v=" plus the UTC tick count; if reading the timestamp throws, no suffix is
            // added.
            try { return "?v=" + File.GetLastWriteTimeUtc(path).Ticks; }
            catch { return ""; }
        }
        private readonly WebView2CompositionControl web = new WebView2CompositionControl();          // file editor
        private readonly WebView2CompositionControl termWeb = new WebView2CompositionControl();       // Claude terminal (main tab)

        public ClaudeSpeakControl()
        {
            // The collection must exist before the factory, which is created against it.
            _uiPosts = ThreadHelper.JoinableTaskContext.CreateCollection();
            _uiPostFactory = ThreadHelper.JoinableTaskContext.CreateFactory(_uiPosts);

            // Make sure the user-local bin folder is on PATH for the processes started from here.
            try
            {
                string localBin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin");
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                // The case-insensitive substring test keeps repeated construction from prepending
                // the folder twice; prepending gives it priority over the existing entries for
                // this process and the children it starts.
                if (!path.ToLowerInvariant().Contains(localBin.ToLowerInvariant()))
                    Environment.SetEnvironmentVariable("PATH", localBin + ";" + path);
            }
            catch { }

            // Each view gets its own properties object, but all point at the same user data
            // folder; these must be set before the views initialize.
            web.CreationProperties = MakeWebViewProps();
            termWeb.CreationProperties = MakeWebViewProps();
            _emptyView.CreationProperties = MakeWebViewProps();
            LoadMutedSessions();
            LoadSessSettings();

            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 120 });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The two star rows split the free height 1 : 1.3, so with 230 px available the editor
            // gets 100 px and the terminal 130 px, though each keeps at least 120.
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.3, GridUnitType.Star), MinHeight = 120 });

            Grid editorHost = new Grid();
            Grid.SetColumn(web, 0);
            editorHost.Children.Add(web);
            Grid.SetRow(editorHost, 0);

            GridSplitter splitter = new GridSplitter
            {
                Height = 5,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(60, 60, 60)),
                ResizeBehavior = GridResizeBehavior.PreviousAndNext,
                Focusable = false
            };
            Grid.SetRow(splitter, 1);

            _bottomTabs = new TabControl { Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
            StyleBottomTabs(_bottomTabs);
            TextBlock badge;
            // Getters and setters are passed as lambdas so the header always reads the current
            // session id and mute state, not values copied at construction.
            object mainHeader = MakeTerminalHeader(_mainTermName,
                () => _sessionId,
                () => _mainMuted,
                v => { _mainMuted = v; },
                () => CloseMainTab(),
                out badge,
                () =>
                {
                    // Selects the main tab first so the settings open over the visible terminal.
                    _bottomTabs.SelectedIndex = 0;
                    OpenSessionSettings(termWeb, _sessionId, true, null, GearLeftOffset(_mainGearBlock), false, "");
                },
                nb => { _mainNameBlock = nb; },
                gb => { _mainGearBlock = gb; });
            _mainBadge = badge;
            TabItem mainTab = new TabItem { Header = mainHeader, Content = termWeb, Tag = "claude" };
            _bottomTabs.Items.Add(mainTab);
            _bottomTabs.SelectionChanged += OnBottomTabChanged;
            // Deferred to Loaded so the tab control's template exists before buttons are inserted.
            _bottomTabs.Loaded += (s, e) => InsertBottomBarButtons();
            Grid.SetRow(_bottomTabs, 2);

            Grid.SetRow(_emptyView, 2);
            // The 34 px top margin keeps the tab headers visible above the overlay.
            _emptyView.Margin = new Thickness(0, 34, 0, 0);
            _emptyView.Visibility = Visibility.Collapsed;

            root.Children.Add(editorHost);
            root.Children.Add(splitter);
            root.Children.Add(_bottomTabs);
            root.Children.Add(_emptyView);
            Content = root;

            InitEmptyViewAsync();
            Loaded += (s, e) => { OnLoadedAsync(); };
            IsVisibleChanged += (s, e) =>
            {
                // Outside the Visual Studio host the WebViews are left as they are when visibility
                // changes.
                if (IsVisualStudioHost) SetWebViewsVisible((bool)e.NewValue);
            };
            // Passing true also catches clicks the WebView already marked handled.
            AddHandler(UIElement.PreviewMouseDownEvent, new System.Windows.Input.MouseButtonEventHandler(TrackActiveWebView), true);
        }

        // Remember the WebView the user last clicked into, so nav keys go to it.
        private void TrackActiveWebView(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DependencyObject node = e.OriginalSource as DependencyObject;
            // Walks up at most 40 ancestors; if no WebView is found, the previous active view is
            // kept.
            for (int depth = 0; node != null && depth < 40; node = VisualTreeHelper.GetParent(node), depth++)
            {
                WebView2CompositionControl view = node as WebView2CompositionControl;
                if (view != null)
                {
                    _activeWebView = view;
                    return;
                }
            }
        }

        // WebView2 creation properties with the per-host user data dir (resolved on first use).
        private Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties MakeWebViewProps()
        {
            // Resolved once and then reused, giving one folder per HostKey() value.
            if (string.IsNullOrEmpty(_webViewUdf))
                _webViewUdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeSpeak", "WebView2", HostKey());
            // A failure to create the folder is ignored here.
            try { Directory.CreateDirectory(_webViewUdf); } catch { }
            // Let the renderer start/keep audio even when the control is (re)parented off-screen, which
            // would otherwise trip Chromium's background-page audio throttling and silently drop playback.
            return new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties { UserDataFolder = _webViewUdf, AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required" };
        }
        public void DispatchNavKey(int vk, bool shift, bool ctrl, bool alt)
        {
            // Forward handled nav keys to the WebView the user last clicked into (the file
            // editor or the Claude terminal) so its xterm gets the key.
            try
            {
                // Returns quietly when the target view has not created its CoreWebView2 yet.
                Microsoft.Web.WebView2.Core.CoreWebView2 cw = (_activeWebView ?? web)?.CoreWebView2;
                if (cw == null) return;
                // For vk 9 with only shift set this runs window.__lcNav(9,true,false,false); the
                // && guard skips the call on pages that do not define the function.
                cw.ExecuteScriptAsync("window.__lcNav&&window.__lcNav(" + vk + "," + (shift ? "true" : "false") + "," + (ctrl ? "true" : "false") + "," + (alt ? "true" : "false") + ")");
            }
            catch { }
        }
        public bool ActiveViewIsTerminal()
        {
            // Any tracked view other than the editor counts as a terminal.
            return _activeWebView != null && !ReferenceEquals(_activeWebView, web);
        }
        /// <summary>
        /// The xterm focus flag alone is not enough; the last clicked view must also be a terminal.
        /// </summary>
        public bool IsTerminalInputFocused() { return _termXtermFocused && ActiveViewIsTerminal(); }
    }
}
