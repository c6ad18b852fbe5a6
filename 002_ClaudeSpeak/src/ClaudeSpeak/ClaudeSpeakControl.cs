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
        private bool _emptyReady;
        private readonly Microsoft.Web.WebView2.Wpf.WebView2CompositionControl _emptyView = new Microsoft.Web.WebView2.Wpf.WebView2CompositionControl();
        private ConPtySession _codePty;
        private short _codeCols;
        private short _codeRows;
        private bool _codeTabActivated;
        private TabControl _bottomTabs;
        private Action<string> _lastActiveWrite;
        private bool _termXtermFocused;
        private bool _resumeWorking;
        private bool _resumeAnyNonManual;
        private WebView2CompositionControl _resumeLastView;
        private System.Windows.Threading.DispatcherTimer _resumeFinalizeTimer;
        private FileSystemWatcher _watcher;
        private bool _draining;
        private bool _ready;
        private SpeechRecognitionEngine _stt;
        private bool _sttRunning;
        private ConPtySession _pty;
        private string _lastTermStyle;
        private bool _cfgSkipPerms;
        private bool _cfgAutoLoad;
        private bool _cfgAutoUpdate;
        private bool _cfgReceived;
        private short _termCols;
        private short _termRows;
        private bool _startFallbackScheduled;
        private bool _updateAvailable;
        private bool _nativeUpdateAttempted;
        private const string UpdateExitMarker = "__CSPK_UPD_EXIT__:";
        private TermInfo _updateTab;
        private bool _updateMarkerSeen;
        private System.Windows.Threading.DispatcherTimer _idleTimer;
        private bool _initialized;
        private readonly JoinableTaskCollection _uiPosts;
        private readonly JoinableTaskFactory _uiPostFactory;
        private WebView2CompositionControl _activeWebView;
        private TextBlock _mainNameBlock;
        private TextBlock _mainGearBlock;
        private bool _autoLoadDone;
        private bool _bottomBtnsAdded;
        private string _claudeSettingsPath;
        private string _flagFilePath;
        private bool _mainResumeActionDone;
        private bool _cfgPlayIntermediate;
        private bool _cfgDisplayCode;
        private bool _cfgSwitchToSpeaker;
        private bool _speakHasDraft;
        private MenuState _mainMenu;
        private bool _menuLoaded;
        private const string HookScript = "param([string]$Kind = 'final')\n$ErrorActionPreference = 'SilentlyContinue'\nfunction Write-Payload($obj) {\n    $json = $obj | ConvertTo-Json -Depth 6 -Compress\n    $dir = '__QUEUEDIR__'\n    if (-not (Test-Path $dir)) { New-Item -ItemType Directory -Path $dir | Out-Null }\n    $name = (Get-Date).ToString('yyyyMMddHHmmssfff') + '_' + $PID + '_' + (Get-Random -Maximum 99999) + '.txt'\n    [System.IO.File]::WriteAllText((Join-Path $dir $name), $json, [System.Text.UTF8Encoding]::new($false))\n}\nfunction Clean-Text($t) {\n    $t = [regex]::Replace($t, '(?s)```.*?```', ' ')\n    $t = [regex]::Replace($t, '`([^`]*)`', '$1')\n    $t = [regex]::Replace($t, '(?m)^[ \\t#>\\*\\-]+', '')\n    $t = $t -replace '\\*\\*|__|\\*|_', ''\n    # Dashes used as separators (em/en/figure/horizontal-bar/minus + the ASCII double hyphen)\n    # are misread by the TTS/screen reader (e.g. '--' as 'Alpha'). Turn them into a comma so\n    # they read as a natural pause instead. (A single ASCII hyphen in a word is left alone.)\n    $t = $t -replace '[\\u2012\\u2013\\u2014\\u2015\\u2212]', ', '\n    $t = $t -replace ' ?-{2,} ?', ', '\n    $t = $t -replace '[^\\S\\r\\n]+', ' '\n    $t = $t -replace '(\\r?\\n){3,}', \"`n`n\"\n    return $t.Trim()\n}\nfunction Last-Assistant($transcript) {\n    if ([string]::IsNullOrWhiteSpace($transcript)) { return '' }\n    $p = $transcript -replace '^~', $env:USERPROFILE\n    if (-not (Test-Path $p)) { return '' }\n    # Pick the most recent assistant message that actually has text (later messages are often\n    # tool_use-only, which would otherwise hide the narration).\n    $last = Get-Content $p -Encoding UTF8 | ForEach-Object { try { $_ | ConvertFrom-Json } catch { $null } } |\n        Where-Object { $_.message.role -eq 'assistant' -and ($_.message.content | Where-Object { $_.type -eq 'text' -and -not [string]::IsNullOrWhiteSpace($_.text) }) } |\n        Select-Object -Last 1\n    if (-not $last) { return '' }\n    return ($last.message.content | Where-Object { $_.type -eq 'text' } | ForEach-Object { $_.text }) -join \"`n\"\n}\n# Questions Claude asks via the AskUserQuestion tool live in tool_use input, not text content,\n# so they are otherwise never spoken. Read out the question + its choice labels.\nfunction Get-Questions($transcript) {\n    if ([string]::IsNullOrWhiteSpace($transcript)) { return '' }\n    $p = $transcript -replace '^~', $env:USERPROFILE\n    if (-not (Test-Path $p)) { return '' }\n    $last = Get-Content $p -Encoding UTF8 | ForEach-Object { try { $_ | ConvertFrom-Json } catch { $null } } |\n        Where-Object { $_.message.role -eq 'assistant' -and ($_.message.content | Where-Object { $_.type -eq 'tool_use' -and $_.name -eq 'AskUserQuestion' }) } |\n        Select-Object -Last 1\n    if (-not $last) { return '' }\n    $out = ''\n    foreach ($tu in ($last.message.content | Where-Object { $_.type -eq 'tool_use' -and $_.name -eq 'AskUserQuestion' })) {\n        foreach ($q in $tu.input.questions) {\n            if ($q.question) { $out += [string]$q.question + '. ' }\n            $labels = @($q.options | ForEach-Object { [string]$_.label } | Where-Object { $_ })\n            if ($labels.Count) { $out += 'Choices: ' + ($labels -join ', ') + '. ' }\n        }\n    }\n    return $out.Trim()\n}\nfunction Count-Lines($s) { if ([string]::IsNullOrEmpty($s)) { return 0 } return (($s -replace \"`r\", '') -split \"`n\").Count }\nfunction Make-Diff($old, $new) {\n    $d = ''\n    if (-not [string]::IsNullOrEmpty($old)) { foreach ($l in (($old -replace \"`r\", '') -split \"`n\")) { $d += '-' + $l + \"`n\" } }\n    if (-not [string]::IsNullOrEmpty($new)) { foreach ($l in (($new -replace \"`r\", '') -split \"`n\")) { $d += '+' + $l + \"`n\" } }\n    return $d\n}\n$doInt = $false; $doCmd = $false; $doFile = $false\nif ($Kind -eq 'post') {\n    $flag = '__FLAGFILE__'\n    if (-not (Test-Path $flag)) { exit 0 }\n    $f = ([System.IO.File]::ReadAllText($flag)).Trim()\n    if ($f.Length -ge 1 -and $f[0] -eq '1') { $doInt = $true }\n    if ($f.Length -ge 2 -and $f[1] -eq '1') { $doCmd = $true }\n    if ($f.Length -ge 3 -and $f[2] -eq '1') { $doFile = $true }\n    if (-not $doInt -and -not $doCmd -and -not $doFile) { exit 0 }\n}\n$__in = [Console]::OpenStandardInput()\n$__r = New-Object System.IO.StreamReader($__in, [System.Text.Encoding]::UTF8)\n$raw = $__r.ReadToEnd()\ntry { $hook = $raw | ConvertFrom-Json } catch { exit 0 }\n$sid = [string]$hook.session_id\n# PreToolUse on AskUserQuestion: read the question + choices the moment Claude asks (the Stop hook\n# does not fire while it is waiting for the answer). kind='final' so it is always spoken.\nif ($Kind -eq 'ask') {\n    $out = ''\n    foreach ($q in $hook.tool_input.questions) {\n        if ($q.question) { $out += [string]$q.question + '. ' }\n        $labels = @($q.options | ForEach-Object { [string]$_.label } | Where-Object { $_ })\n        if ($labels.Count) { $out += 'Choices: ' + ($labels -join ', ') + '. ' }\n    }\n    $out = $out.Trim()\n    if (-not [string]::IsNullOrWhiteSpace($out)) { Write-Payload @{ kind = 'final'; text = $out; session = $sid } }\n    exit 0\n}\nif ($Kind -eq 'final') {\n    if ($hook.stop_hook_active -eq $true) { exit 0 }\n    $src = $hook.last_assistant_message\n    if ([string]::IsNullOrWhiteSpace($src)) { $src = Last-Assistant $hook.transcript_path }\n    $text = Clean-Text $src\n    if (-not [string]::IsNullOrWhiteSpace($text)) { Write-Payload @{ kind = 'final'; text = $text; session = $sid } }\n    # Record what the NEXT turn's first intermediate will read (the most recent assistant text), so\n    # it is not re-spoken as a replay of this answer at the start of the next turn.\n    $stateFile = (Join-Path '__STATEDIR__' ('intermediate.' + $sid + '.state'))\n    try { [System.IO.File]::WriteAllText($stateFile, (Last-Assistant $hook.transcript_path), [System.Text.UTF8Encoding]::new($false)) } catch {}\n    exit 0\n}\nif ($doCmd) {\n    $cmd = $hook.tool_input.command\n    if (-not [string]::IsNullOrWhiteSpace($cmd)) {\n        Write-Payload @{ kind = 'command'; tool = [string]$hook.tool_name; text = [string]$cmd; session = $sid }\n    }\n}\nif ($doFile) {\n    $tn = [string]$hook.tool_name\n    $fp = [string]$hook.tool_input.file_path\n    if (-not [string]::IsNullOrWhiteSpace($fp)) {\n        if ($tn -eq 'Edit') {\n            $o = [string]$hook.tool_input.old_string; $n = [string]$hook.tool_input.new_string\n            Write-Payload @{ kind = 'file'; action = 'edit'; path = $fp; added = (Count-Lines $n); removed = (Count-Lines $o); diff = (Make-Diff $o $n); session = $sid }\n        } elseif ($tn -eq 'Write') {\n            $c = [string]$hook.tool_input.content\n            Write-Payload @{ kind = 'file'; action = 'write'; path = $fp; added = (Count-Lines $c); removed = 0; diff = (Make-Diff '' $c); session = $sid }\n        } elseif ($tn -eq 'MultiEdit') {\n            foreach ($ed in $hook.tool_input.edits) {\n                $o = [string]$ed.old_string; $n = [string]$ed.new_string\n                Write-Payload @{ kind = 'file'; action = 'edit'; path = $fp; added = (Count-Lines $n); removed = (Count-Lines $o); diff = (Make-Diff $o $n); session = $sid }\n            }\n        } elseif ($tn -eq 'Read') {\n            Write-Payload @{ kind = 'file'; action = 'read'; path = $fp; added = 0; removed = 0; diff = ''; session = $sid }\n        }\n    }\n}\nif ($doInt) {\n    $src = Last-Assistant $hook.transcript_path\n    if (-not [string]::IsNullOrWhiteSpace($src)) {\n        $stateFile = (Join-Path '__STATEDIR__' ('intermediate.' + $sid + '.state'))\n        $prev = ''\n        if (Test-Path $stateFile) { $prev = [System.IO.File]::ReadAllText($stateFile) }\n        if ($prev -ne $src) {\n            [System.IO.File]::WriteAllText($stateFile, $src, [System.Text.UTF8Encoding]::new($false))\n            $text = Clean-Text $src\n            if (-not [string]::IsNullOrWhiteSpace($text)) { Write-Payload @{ kind = 'intermediate'; text = $text; session = $sid } }\n        }\n    }\n}\nexit 0\n";
        private bool _forceResumeMain;
        private TextBlock _mainBadge;
        private bool _mainMuted;
        private bool _pendingResumeMain;
        private bool _mainTabClosed;
        private bool _sttRecording;
        private ConPtySession _sttActivePty;
        private WebView2CompositionControl _sttActiveView;
        private System.Windows.Threading.DispatcherTimer _sttPollTimer;
        private int _sttEmptyPolls;
        private int _sttStablePolls;

        private static string BaseDir => Path.GetDirectoryName(typeof(ClaudeSpeakControl).Assembly.Location) ?? AppContext.BaseDirectory;
        // Cache-buster derived from the file's timestamp: changes whenever the page is redeployed,
        // so the WebViews always reload new HTML/script content instead of serving a cached copy.
        private static string CacheBust(string path)
        {
            try { return "?v=" + File.GetLastWriteTimeUtc(path).Ticks; }
            catch { return ""; }
        }
        private readonly WebView2CompositionControl web = new WebView2CompositionControl();          // file editor
        private readonly WebView2CompositionControl termWeb = new WebView2CompositionControl();       // Claude terminal (main tab)
        private readonly List<TermInfo> _extraTerms = new List<TermInfo>();
        private readonly Queue<ResumeReq> _resumeQueue = new Queue<ResumeReq>();
        private string _resumeLastOpt = "manual";
        private string _dir = "";
        private string _file = "";
        private string _queueDir = "";
        private readonly object _drainLock = new object();
        private string _lastSpoken = "";
        private string _cfgTermType = "cmd";
        private string _cfgWorkDir = "";
        private DateTime _lastActivityUtc = DateTime.UtcNow;
        private readonly List<(string name, string body)> _updateReopen = new List<(string, string)>();
        private readonly StringBuilder _updateOut = new StringBuilder();
        private string _updatePtyCommand = "";
        private DateTime _lastEventUtc = DateTime.MinValue;
        private string _webViewUdf = "";
        private string _voiceListJson = "[]"; // voice list (JSON)

        // per-session settings, keyed by session id
        private Dictionary<string, SessSet> _sessSettings = new Dictionary<string, SessSet>(StringComparer.OrdinalIgnoreCase);
        private readonly object _usageLock = new object();
        private readonly Dictionary<string, UsageStat> _usageCache = new Dictionary<string, UsageStat>(StringComparer.OrdinalIgnoreCase);
        private string _hookStateDir = "";
        private string _cfgSessionResume = "manual";
        private bool _cfgDisplayFiles = true;
        private string _cfgSttMethod = "windows";
        private int _cfgMicTimeout = 5;
        private string _deferredSwitchSid = "";
        private string _cfgModel = "";
        private bool _cfgLsnEnable = true;
        private string _cfgVoice = "";
        private bool _cfgHighlight = true;
        private string _cfgHlColor = "#094771";
        private bool _cfgAutoSwitch = true;
        private int _cfgSwitchDelay = 2;
        private string _lastSttMirror = "";
        private bool _menuApplyAll = true;
        private readonly MenuState _menuGlobal = new MenuState();
        private string _cfgOpenFilesIn = "editor";
        private string _mainTermOverride = "";
        private string _mainModelOverride = "";
        private readonly Dictionary<string, string> _lastSpokenNorm = new Dictionary<string, string>(StringComparer.Ordinal);
        private string _sessionId = "";
        private string _mainTermName = "Claude";
        private readonly HashSet<string> _mutedSessions = new HashSet<string>();
        private readonly object _histLock = new object();
        private readonly List<string[]> _histBuffer = new List<string[]>();
        private readonly Queue<TermInfo> _pendingInstances = new Queue<TermInfo>();
        private readonly Dictionary<string, int> _sttReqBySession = new Dictionary<string, int>();
        private string _sttKey = "";
        private readonly List<string[]> _sttLog = new List<string[]>();

        public ClaudeSpeakControl()
        {
            _uiPosts = ThreadHelper.JoinableTaskContext.CreateCollection();
            _uiPostFactory = ThreadHelper.JoinableTaskContext.CreateFactory(_uiPosts);

            // Make sure the user-local bin folder is on PATH for the processes started from here.
            try
            {
                string localBin = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "bin");
                string path = Environment.GetEnvironmentVariable("PATH") ?? "";
                if (!path.ToLowerInvariant().Contains(localBin.ToLowerInvariant()))
                    Environment.SetEnvironmentVariable("PATH", localBin + ";" + path);
            }
            catch { }

            web.CreationProperties = MakeWebViewProps();
            termWeb.CreationProperties = MakeWebViewProps();
            _emptyView.CreationProperties = MakeWebViewProps();
            LoadMutedSessions();
            LoadSessSettings();

            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 120 });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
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
            object mainHeader = MakeTerminalHeader(_mainTermName,
                () => _sessionId,
                () => _mainMuted,
                v => { _mainMuted = v; },
                () => CloseMainTab(),
                out badge,
                () =>
                {
                    _bottomTabs.SelectedIndex = 0;
                    OpenSessionSettings(termWeb, _sessionId, true, null, GearLeftOffset(_mainGearBlock), false, "");
                },
                nb => { _mainNameBlock = nb; },
                gb => { _mainGearBlock = gb; });
            _mainBadge = badge;
            TabItem mainTab = new TabItem { Header = mainHeader, Content = termWeb, Tag = "claude" };
            _bottomTabs.Items.Add(mainTab);
            _bottomTabs.SelectionChanged += OnBottomTabChanged;
            _bottomTabs.Loaded += (s, e) => InsertBottomBarButtons();
            Grid.SetRow(_bottomTabs, 2);

            Grid.SetRow(_emptyView, 2);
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
                if (IsVisualStudioHost) SetWebViewsVisible((bool)e.NewValue);
            };
            AddHandler(UIElement.PreviewMouseDownEvent, new System.Windows.Input.MouseButtonEventHandler(TrackActiveWebView), true);
        }

        // Remember the WebView the user last clicked into, so nav keys go to it.
        private void TrackActiveWebView(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DependencyObject node = e.OriginalSource as DependencyObject;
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

        private Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties MakeWebViewProps()
        {
            if (string.IsNullOrEmpty(_webViewUdf))
                _webViewUdf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeSpeak", "WebView2", HostKey());
            try { Directory.CreateDirectory(_webViewUdf); } catch { }
            // Let the renderer start/keep audio even when the control is (re)parented off-screen, which
            // would otherwise trip Chromium's background-page audio throttling and silently drop playback.
            return new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties { UserDataFolder = _webViewUdf, AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required" };
        }
        // Retry WebView2 init a few times; from the second failure on, fall back to a fresh
        // per-host profile.
        private async MSTask EnsureWebViewAsync(Microsoft.Web.WebView2.Wpf.WebView2CompositionControl wv)
        {
            Exception last = null;
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    await wv.EnsureCoreWebView2Async(null);
                    try { await wv.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.setCacheDisabled", "{\"cacheDisabled\":true}"); } catch { }
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    LogDiag("WebView2 init attempt " + attempt + " failed (" + Path.GetFileName(_webViewUdf) + "): " + ex.Message);
                    await System.Threading.Tasks.Task.Delay(350);
                    if (attempt >= 1)
                    {
                        string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClaudeSpeak", "WebView2");
                        _webViewUdf = Path.Combine(baseDir, HostKey() + "-" + DateTime.Now.Ticks);
                        try { Directory.CreateDirectory(_webViewUdf); } catch { }
                        try { wv.CreationProperties = MakeWebViewProps(); } catch { }
                    }
                }
            }
            if (last != null) throw last;
        }
        public void DispatchNavKey(int vk, bool shift, bool ctrl, bool alt)
        {
            // Forward handled nav keys to the WebView the user last clicked into (the file
            // editor or the Claude terminal) so its xterm gets the key.
            try
            {
                Microsoft.Web.WebView2.Core.CoreWebView2 cw = (_activeWebView ?? web)?.CoreWebView2;
                if (cw == null) return;
                cw.ExecuteScriptAsync("window.__lcNav&&window.__lcNav(" + vk + "," + (shift ? "true" : "false") + "," + (ctrl ? "true" : "false") + "," + (alt ? "true" : "false") + ")");
            }
            catch { }
        }
        public bool ActiveViewIsTerminal()
        {
            return _activeWebView != null && !ReferenceEquals(_activeWebView, web);
        }
        public bool IsTerminalInputFocused() { return _termXtermFocused && ActiveViewIsTerminal(); }
        public void SetWebViewsVisible(bool visible)
        {
            var vis = visible ? Visibility.Visible : Visibility.Collapsed;
            try { web.Visibility = vis; } catch { }
            try { termWeb.Visibility = vis; } catch { }
            try { foreach (var t in _extraTerms) t.View.Visibility = vis; } catch { }
            try { _emptyView.Visibility = visible && !HasSessionTabs() ? Visibility.Visible : Visibility.Collapsed; } catch { }
        }
        public System.Windows.Rect GetScreenRect()
        {
            try
            {
                if (PresentationSource.FromVisual(this) == null || ActualWidth <= 0 || ActualHeight <= 0) return System.Windows.Rect.Empty;
                System.Windows.Point tl = PointToScreen(new System.Windows.Point(0, 0));
                System.Windows.Point br = PointToScreen(new System.Windows.Point(ActualWidth, ActualHeight));
                return new System.Windows.Rect(tl, br);
            }
            catch { return System.Windows.Rect.Empty; }
        }
        private object MakeTabHeader(string name, Action onClose)
        {
            StackPanel header = new StackPanel { Orientation = Orientation.Horizontal };
            header.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 });
            if (onClose != null)
            {
                Button close = new Button
                {
                    Content = "×",
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(3, 0, 3, 0),
                    FontSize = 13,
                    BorderThickness = new Thickness(0),
                    Background = System.Windows.Media.Brushes.Transparent,
                    Foreground = System.Windows.Media.Brushes.White,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    FontWeight = System.Windows.FontWeights.Bold
                };
                close.Click += (s, e) => onClose();
                header.Children.Add(close);
            }
            return header;
        }
    }
}
