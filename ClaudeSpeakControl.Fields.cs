/*
 * Holds the control's shared state: terminals and grid sizes, speech and spoken-text tracking,
 * resume and update bookkeeping, menus and configuration defaults. A PowerShell hook script, kept
 * as a constant, reads one hook event's JSON from standard input and writes each result as a
 * uniquely named JSON file into a queue folder. Kind 'ask' queues questions with their choice
 * labels, 'final' queues the cleaned answer and records the latest assistant text in a per-session
 * state file, and 'post' is gated by a flag file whose first three characters enable intermediate,
 * command and file payloads. The methods start the web view, toggle visibility, measure the
 * control and build tab headers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.AudioFormat;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Wpf;

namespace ClaudeSpeak
{
    public partial class ClaudeSpeakControl : UserControl
    {
        // True once the pre-spawned empty shell tab is attached and ready for the first new session.
        private bool _emptyReady = false;
        // PTY of the xterm code tab and its grid size.
        private ConPtySession _codePty = null;
        private short _codeCols;
        private short _codeRows;
        private bool _codeTabActivated = false;   // xterm tab is loaded/attached
        private TabControl _bottomTabs;            // created in ctor; null until then (guard)
        private Action<string> _lastActiveWrite = null;   // active terminal's input sink for keyboard/dictation

        // True while the claude xterm pane has DOM focus.
        private bool _termXtermFocused = false;
        private bool _resumeWorking = false;
        private bool _resumeAnyNonManual = false;
        // Pending recheck after an auto-resume was finalised; stored as a field so a retry
        // overwrites (not stacks with) a pending one.
        private DispatcherTimer _resumeFinalizeTimer = null;
        private FileSystemWatcher _watcher;
        private bool _draining;
        private bool _ready;
        private SpeechRecognitionEngine _stt;
        private bool _sttRunning;
        private ConPtySession _pty;

        private string _lastTermStyle = null;
        // Settings.
        private bool _cfgSkipPerms = false;
        private bool _cfgAutoLoad = false;
        private bool _cfgAutoUpdate = false;
        private bool _cfgReceived = false;
        // Last known claude terminal grid size.
        private short _termCols = 0;
        private short _termRows = 0;

        private bool _startFallbackScheduled = false;
        private bool _updateAvailable = false;
        private bool _nativeUpdateAttempted = false;
        private const string UpdateExitMarker = "__CSPK_UPD_EXIT__:";
        private TermInfo _updateTab = null;
        private bool _updateMarkerSeen = false;
        /// <summary>
        /// Readonly fixes only the list reference; its (tag, cfg) entries can still be added or
        /// removed while an update runs.
        /// </summary>
        private readonly List<(string tag, string cfg)> _updateReopen = new List<(string, string)>(); // tabs to reopen after the update
        private DispatcherTimer _idleTimer;
        private bool _initialized;       // the heavy main-pane setup (panes+tabs) has run
        private TextBlock _mainNameBlock; // main tab header text
        private TextBlock _mainGearBlock; // main tab gear glyph
        private readonly StringBuilder _updateOut = new StringBuilder();   // drained update-claude output for boundary detection
        private bool _autoLoadDone;      // the automatic resume-on-launch has run (once)
        private string _claudeSettingsPath;
        private string _flagFilePath;
        private bool _mainResumeActionDone;  // only transition working->ready once per main load
        private bool _cfgPlayIntermediate;
        private bool _cfgDisplayCode;
        private bool _cfgSwitchToSpeaker;
        /// <summary>
        /// Starts at construction time, so time since the last activity counts from when the
        /// control is created until the first focus or typing.
        /// </summary>
        private DateTime _lastActivityUtc = DateTime.UtcNow;   // last action in our terminal (focus/typing)

        private bool _bottomBtnsAdded;
        // Draft state: true while the text of the current select->draft->send action is sitting in
        // the tab's composer.
        private bool _speakHasDraft;
        private MenuState _mainMenu;
        private bool _menuLoaded;
        // Consolidated per-terminal menu state (see MenuState).
        private readonly MenuState _menuGlobal = new MenuState();
        // whether the next per-terminal menu Apply propagates to ALL terminals of a type (global)
        // or affects only that terminal instance. Default: all.
        private bool _menuApplyAll = true;
        private bool _pendingResumeMain;

        // --- hook script (deployed to disk; run via powershell per event) --
        private const string HookScript = @"param([string]$Kind = 'final')
$ErrorActionPreference = 'SilentlyContinue'
function Write-Payload($obj) {
    $json = $obj | ConvertTo-Json -Depth 6 -Compress
    $dir = '__QUEUEDIR__'
    if (-not (Test-Path $dir)) { New-Item -ItemType Directory -Path $dir | Out-Null }
    $name = (Get-Date).ToString('yyyyMMddHHmmssfff') + '_' + $PID + '_' + (Get-Random -Maximum 99999) + '.txt'
    [System.IO.File]::WriteAllText((Join-Path $dir $name), $json, [System.Text.UTF8Encoding]::new($false))
}
function Clean-Text($t) {
    $t = [regex]::Replace($t, '(?s)```.*?```', ' ')
    $t = [regex]::Replace($t, '`([^`]*)`', '$1')
    $t = [regex]::Replace($t, '(?m)^[ \t#>\*\-]+', '')
    $t = $t -replace '\*\*|__|\*|_', ''
    # Dashes used as separators (em/en/figure/horizontal-bar/minus + the ASCII double hyphen)
    # are misread by the TTS/screen reader (e.g. '--' as 'Alpha'). Turn them into a comma so
    # they read as a natural pause instead. (A single ASCII hyphen in a word is left alone.)
    $t = $t -replace '[\u2012\u2013\u2014\u2015\u2212]', ', '
    $t = $t -replace ' ?-{2,} ?', ', '
    $t = $t -replace '[^\S\r\n]+', ' '
    $t = $t -replace '(\r?\n){3,}', ""`n`n""
    return $t.Trim()
}
function Last-Assistant($transcript) {
    if ([string]::IsNullOrWhiteSpace($transcript)) { return '' }
    $p = $transcript -replace '^~', $env:USERPROFILE
    if (-not (Test-Path $p)) { return '' }
    # Pick the most recent assistant message that actually has text (later messages are often
    # tool_use-only, which would otherwise hide the narration).
    $last = Get-Content $p -Encoding UTF8 | ForEach-Object { try { $_ | ConvertFrom-Json } catch { $null } } |
        Where-Object { $_.message.role -eq 'assistant' -and ($_.message.content | Where-Object { $_.type -eq 'text' -and -not [string]::IsNullOrWhiteSpace($_.text) }) } |
        Select-Object -Last 1
    if (-not $last) { return '' }
    return ($last.message.content | Where-Object { $_.type -eq 'text' } | ForEach-Object { $_.text }) -join ""`n""
}
# Questions Claude asks via the AskUserQuestion tool live in tool_use input, not text content,
# so they are otherwise never spoken. Read out the question + its choice labels.
function Get-Questions($transcript) {
    if ([string]::IsNullOrWhiteSpace($transcript)) { return '' }
    $p = $transcript -replace '^~', $env:USERPROFILE
    if (-not (Test-Path $p)) { return '' }
    $last = Get-Content $p -Encoding UTF8 | ForEach-Object { try { $_ | ConvertFrom-Json } catch { $null } } |
        Where-Object { $_.message.role -eq 'assistant' -and ($_.message.content | Where-Object { $_.type -eq 'tool_use' -and $_.name -eq 'AskUserQuestion' }) } |
        Select-Object -Last 1
    if (-not $last) { return '' }
    $out = ''
    foreach ($tu in ($last.message.content | Where-Object { $_.type -eq 'tool_use' -and $_.name -eq 'AskUserQuestion' })) {
        foreach ($q in $tu.input.questions) {
            if ($q.question) { $out += [string]$q.question + '. ' }
            $labels = @($q.options | ForEach-Object { [string]$_.label } | Where-Object { $_ })
            if ($labels.Count) { $out += 'Choices: ' + ($labels -join ', ') + '. ' }
        }
    }
    return $out.Trim()
}
function Count-Lines($s) { if ([string]::IsNullOrEmpty($s)) { return 0 } return (($s -replace ""`r"", '') -split ""`n"").Count }
function Make-Diff($old, $new) {
    $d = ''
    if (-not [string]::IsNullOrEmpty($old)) { foreach ($l in (($old -replace ""`r"", '') -split ""`n"")) { $d += '-' + $l + ""`n"" } }
    if (-not [string]::IsNullOrEmpty($new)) { foreach ($l in (($new -replace ""`r"", '') -split ""`n"")) { $d += '+' + $l + ""`n"" } }
    return $d
}
$doInt = $false; $doCmd = $false; $doFile = $false
if ($Kind -eq 'post') {
    $flag = '__FLAGFILE__'
    if (-not (Test-Path $flag)) { exit 0 }
    $f = ([System.IO.File]::ReadAllText($flag)).Trim()
    if ($f.Length -ge 1 -and $f[0] -eq '1') { $doInt = $true }
    if ($f.Length -ge 2 -and $f[1] -eq '1') { $doCmd = $true }
    if ($f.Length -ge 3 -and $f[2] -eq '1') { $doFile = $true }
    if (-not $doInt -and -not $doCmd -and -not $doFile) { exit 0 }
}
$__in = [Console]::OpenStandardInput()
$__r = New-Object System.IO.StreamReader($__in, [System.Text.Encoding]::UTF8)
$raw = $__r.ReadToEnd()
try { $hook = $raw | ConvertFrom-Json } catch { exit 0 }
$sid = [string]$hook.session_id
# PreToolUse on AskUserQuestion: read the question + choices the moment Claude asks (the Stop hook
# does not fire while it is waiting for the answer). kind='final' so it is always spoken.
if ($Kind -eq 'ask') {
    $out = ''
    foreach ($q in $hook.tool_input.questions) {
        if ($q.question) { $out += [string]$q.question + '. ' }
        $labels = @($q.options | ForEach-Object { [string]$_.label } | Where-Object { $_ })
        if ($labels.Count) { $out += 'Choices: ' + ($labels -join ', ') + '. ' }
    }
    $out = $out.Trim()
    if (-not [string]::IsNullOrWhiteSpace($out)) { Write-Payload @{ kind = 'final'; text = $out; session = $sid } }
    exit 0
}
if ($Kind -eq 'final') {
    if ($hook.stop_hook_active -eq $true) { exit 0 }
    $src = $hook.last_assistant_message
    if ([string]::IsNullOrWhiteSpace($src)) { $src = Last-Assistant $hook.transcript_path }
    $text = Clean-Text $src
    if (-not [string]::IsNullOrWhiteSpace($text)) { Write-Payload @{ kind = 'final'; text = $text; session = $sid } }
    # Record what the NEXT turn's first intermediate will read (the most recent assistant text), so
    # it is not re-spoken as a replay of this answer at the start of the next turn.
    $stateFile = (Join-Path '__STATEDIR__' ('intermediate.' + $sid + '.state'))
    try { [System.IO.File]::WriteAllText($stateFile, (Last-Assistant $hook.transcript_path), [System.Text.UTF8Encoding]::new($false)) } catch {}
    exit 0
}
if ($doCmd) {
    $cmd = $hook.tool_input.command
    if (-not [string]::IsNullOrWhiteSpace($cmd)) {
        Write-Payload @{ kind = 'command'; tool = [string]$hook.tool_name; text = [string]$cmd; session = $sid }
    }
}
if ($doFile) {
    $tn = [string]$hook.tool_name
    $fp = [string]$hook.tool_input.file_path
    if (-not [string]::IsNullOrWhiteSpace($fp)) {
        if ($tn -eq 'Edit') {
            $o = [string]$hook.tool_input.old_string; $n = [string]$hook.tool_input.new_string
            Write-Payload @{ kind = 'file'; action = 'edit'; path = $fp; added = (Count-Lines $n); removed = (Count-Lines $o); diff = (Make-Diff $o $n); session = $sid }
        } elseif ($tn -eq 'Write') {
            $c = [string]$hook.tool_input.content
            Write-Payload @{ kind = 'file'; action = 'write'; path = $fp; added = (Count-Lines $c); removed = 0; diff = (Make-Diff '' $c); session = $sid }
        } elseif ($tn -eq 'MultiEdit') {
            foreach ($ed in $hook.tool_input.edits) {
                $o = [string]$ed.old_string; $n = [string]$ed.new_string
                Write-Payload @{ kind = 'file'; action = 'edit'; path = $fp; added = (Count-Lines $n); removed = (Count-Lines $o); diff = (Make-Diff $o $n); session = $sid }
            }
        } elseif ($tn -eq 'Read') {
            Write-Payload @{ kind = 'file'; action = 'read'; path = $fp; added = 0; removed = 0; diff = ''; session = $sid }
        }
    }
}
if ($doInt) {
    $src = Last-Assistant $hook.transcript_path
    if (-not [string]::IsNullOrWhiteSpace($src)) {
        $stateFile = (Join-Path '__STATEDIR__' ('intermediate.' + $sid + '.state'))
        $prev = ''
        if (Test-Path $stateFile) { $prev = [System.IO.File]::ReadAllText($stateFile) }
        if ($prev -ne $src) {
            [System.IO.File]::WriteAllText($stateFile, $src, [System.Text.UTF8Encoding]::new($false))
            $text = Clean-Text $src
            if (-not [string]::IsNullOrWhiteSpace($text)) { Write-Payload @{ kind = 'intermediate'; text = $text; session = $sid } }
        }
    }
}
exit 0
";

        private bool _forceResumeMain;
        private TextBlock _mainBadge;
        private bool _mainMuted;
        private bool _mainTabClosed;
        private bool _sttRecording;
        private ConPtySession _sttActivePty;
        private DispatcherTimer _sttPollTimer;
        private int _sttEmptyPolls;
        private int _sttStablePolls;

        private static string BaseDir
        {
            get
            {
                // GetDirectoryName returns null for a null path or a root path, and only then does
                // the ?? fall back to AppContext.BaseDirectory, the folder the host process loaded
                // from.
                return Path.GetDirectoryName(typeof(ClaudeSpeakControl).Assembly.Location) ?? AppContext.BaseDirectory;
            }
        }

        // Initializes the WebView2 with up to 5 attempts; from the second failure on, each retry
        // uses a fresh timestamped per-host data dir.
        private async System.Threading.Tasks.Task EnsureWebViewAsync(Microsoft.Web.WebView2.Wpf.WebView2CompositionControl wv)
        {
            // Keeps the most recent exception so that, when all five attempts fail, the caller
            // receives the error from the fifth one rather than a generic failure.
            Exception last = null;
            // Worked case: attempt 0 fails and only waits; attempts 1 to 4 each wait, then switch
            // to a new data folder and new creation properties before looping. Five failures
            // therefore cost at least 1.75 seconds of delay, and the folder made after the fifth
            // failure is created but never tried.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                try
                {
                    // Success on any attempt returns at once, skipping the remaining retries and
                    // the final throw.
                    await wv.EnsureCoreWebView2Async();
                    // Network.setCacheDisabled is a DevTools Protocol call that turns off the HTTP
                    // cache for this view, so reloaded pages are fetched fresh; its failure is
                    // swallowed so the view still counts as initialized.
                    try { await wv.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.setCacheDisabled", "{\"cacheDisabled\":true}"); } catch { }
                    return;
                }
                catch (Exception e)
                {
                    last = e;
                    // attempt is zero-based, so the first failure logs as attempt 0; the folder
                    // name logged is the one the failed attempt used, because _webViewUdf is only
                    // replaced further down.
                    LogDiag("WebView2 init attempt " + attempt + " failed (" + Path.GetFileName(_webViewUdf) + "): " + e.Message);
                    // Fixed 350 ms pause after every failure, including the first, before anything
                    // else changes.
                    await System.Threading.Tasks.Task.Delay(350);
                    // Old processes may still hold the locks — retry in a brand-new timestamped dir.
                    if (attempt >= 1)
                    {
                        string baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                      "ClaudeSpeak", "WebView2");
                        // Ticks count 100-nanosecond steps and each retry follows a 350 ms delay,
                        // so consecutive folder names always differ; all of them sit under the
                        // local application data ClaudeSpeak\WebView2 path.
                        _webViewUdf = Path.Combine(baseDir, HostKey() + "-" + DateTime.Now.Ticks);
                        try { Directory.CreateDirectory(_webViewUdf); } catch { }
                        // The creation properties are rebuilt after _webViewUdf changes; both this
                        // and the folder creation ignore errors so the loop still makes its next
                        // attempt.
                        try { wv.CreationProperties = MakeWebViewProps(); } catch { }
                    }
                }
            }
            // Reached only after five failures, so last is set here; the guard only keeps a null
            // from being thrown.
            if (last != null) throw last;
        }

        /// <summary>
        /// Terminals walked by SetWebViewsVisible, which sets the Visibility of each entry's View.
        /// </summary>
        private readonly List<TermInfo> _extraTerms = new List<TermInfo>();
        /// <summary>
        /// Queue order means resume requests are taken out in the order they were put in.
        /// </summary>
        private readonly Queue<ResumeReq> _resumeQueue = new Queue<ResumeReq>();
        private string _resumeLastOpt = "manual"; // O option of the most recent Resume/Resume all (persisted)
        private string _dir = "";
        private string _file = "";

        // Per-session hook pickup: the script hands each event off to an ephemeral
        // uniquely-named file in _queueDir, and the control drains them all.
        private string _queueDir = "";
        private readonly object _drainLock = new object();

        // One (key, text) entry in the Speak text-log.
        private readonly List<string[]> _sttLog = new List<string[]>();
        private string _sttKey = "";               // _sttKey of the selection that produced the text now in the composer
        private readonly Dictionary<string, int> _sttReqBySession = new Dictionary<string, int>();   // per-instance Speak-request id

        private string _updatePtyCommand = "";
        /// <summary>
        /// MinValue makes any real event time compare as later, so the time since the last event
        /// stays very large until the first event is recorded.
        /// </summary>
        private DateTime _lastEventUtc = DateTime.MinValue;
        /// <summary>
        /// Starts empty; EnsureWebViewAsync replaces it with a new timestamped folder from the
        /// second failed attempt on and names it in its log line.
        /// </summary>
        private string _webViewUdf = "";
        /// <summary>
        /// Holds an empty JSON array rather than an empty string, so the value is valid JSON before
        /// any voice list is stored.
        /// </summary>
        private string _voiceListJson = "[]";
        /// <summary>
        /// Keys compare ordinally and ignore case, so two keys that differ only in letter case
        /// share one SessSet.
        /// </summary>
        private Dictionary<string, SessSet> _sessSettings = new Dictionary<string, SessSet>(StringComparer.OrdinalIgnoreCase);
        private readonly object _usageLock = new object();
        /// <summary>
        /// Uses the same case-insensitive ordinal key comparison as _sessSettings.
        /// </summary>
        private readonly Dictionary<string, UsageStat> _usageCache = new Dictionary<string, UsageStat>(StringComparer.OrdinalIgnoreCase);
        private string _hookStateDir = "";

        private string _lastSpoken = "";

        // ---- consolidated config -
        private string _cfgTermType = "cmd";
        private string _cfgWorkDir = "";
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

        // the text last pushed to the main typing-box speak-log
        private string _lastSttMirror = "";

        private string _cfgOpenFilesIn = "editor";
        // ── UI Configuration params ────────────────────
        private string _mainTermOverride = "";
        private string _mainModelOverride = "";

        // normalized text per category; exact duplicates are suppressed.
        private readonly Dictionary<string, string> _lastSpokenNorm =
                new Dictionary<string, string>(StringComparer.Ordinal);
        private string _sessionId = "";
        private string _mainTermName = "Claude";
        /// <summary>
        /// Built with the default comparer, so lookups here are case-sensitive, unlike the keys of
        /// _sessSettings and _usageCache.
        /// </summary>
        private readonly HashSet<string> _mutedSessions = new HashSet<string>(); // sessions whose output is muted
        private readonly object _histLock = new object();                    // guards _histBuffer

        private readonly List<string[]> _histBuffer = new List<string[]>();
        /// <summary>
        /// Instances leave this queue in the order they were added.
        /// </summary>
        private readonly Queue<TermInfo> _pendingInstances = new Queue<TermInfo>();

        /// <summary>Shows or hides every embedded web view; the empty view only while no session tab exists.</summary>
        public void SetWebViewsVisible(bool visible)
        {
            Visibility v = visible ? Visibility.Visible : Visibility.Collapsed;
            // Each assignment sits in its own try so that a view that throws does not stop the
            // others from being updated.
            try { web.Visibility = v; } catch { }
            try { termWeb.Visibility = v; } catch { }
            // One try covers the whole loop: if any entry throws, the terms after it keep their
            // old visibility.
            try { foreach (var t in _extraTerms) t.View.Visibility = v; } catch { }
            // The empty view shows only when visible is true and HasSessionTabs reports none;
            // hiding always collapses it as well.
            try { _emptyView.Visibility = (visible && !HasSessionTabs()) ? Visibility.Visible : Visibility.Collapsed; } catch { }
        }

        /// <summary>This control's on-screen rect in physical pixels, or Rect.Empty if it isn't laid out/realized.</summary>
        public System.Windows.Rect GetScreenRect()
        {
            try
            {
                // A null PresentationSource means the control is not connected to a window, and
                // PointToScreen would throw in that state; a zero width or height means it has not
                // been laid out.
                if (System.Windows.PresentationSource.FromVisual(this) == null || ActualWidth <= 0 || ActualHeight <= 0)
                    return System.Windows.Rect.Empty;
                System.Windows.Point a = PointToScreen(new System.Windows.Point(0, 0));
                System.Windows.Point b = PointToScreen(new System.Windows.Point(ActualWidth, ActualHeight));
                // Screen points are in device pixels, so a 200 by 100 control at its window's
                // origin on a 150% display yields a 300 by 150 rect; Rect orders the two corners
                // itself.
                return new System.Windows.Rect(a, b);
            }
            catch { return System.Windows.Rect.Empty; }
        }

        // Tab header: a title + an "x" that closes the tab.
        private object MakeTabHeader(string name, Action onClose)
        {
            var sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            sp.Children.Add(new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center, FontSize = 13 });
            // With a null onClose the header is only the title, so that tab gets no close button.
            if (onClose != null)
            {
                var b = new Button
                {
                    Content = "×",
                    Margin = new Thickness(8, 0, 0, 0),
                    Padding = new Thickness(3, 0, 3, 0),
                    FontSize = 13,
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    Foreground = Brushes.White,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    FontWeight = System.Windows.FontWeights.Bold
                };
                // The lambda captures onClose, so clicking the x runs the callback the caller
                // supplied; removing the tab is left to that callback.
                b.Click += (s, e) => onClose();
                sp.Children.Add(b);
            }
            // Returned as object so it can be placed straight into a content-typed header
            // property.
            return sp;
        }
    }
}
