using System;
using System.Runtime.InteropServices;
using System.Windows.Input;
using Microsoft.VisualStudio.Shell;

namespace ClaudeSpeak
{
    // The tool window that hosts ClaudeSpeakControl inside Visual Studio.
    [Guid("5a8c3c2e-6f1d-4b7a-9c2e-3d4f5a6b7c82")]
    public class ClaudeSpeakToolWindow : ToolWindowPane
    {
        private readonly ClaudeSpeakControl _control;

        public ClaudeSpeakToolWindow() : base(null)
        {
            Caption = "Claude Speak";
            // IsVisualStudioHost makes the control hide its WebViews whenever the pane is hidden.
            // Files open in the Visual Studio editor.
            _control = new ClaudeSpeakControl { IsVisualStudioHost = true, OpenInHostEditor = path => VsShellUtilities.OpenDocument(this, path) };
            _control.PreviewKeyDown += OnPreviewKeyDown;
            Content = _control;
        }

        // A WebView2 hands its host only the keys it treats as accelerators, raised as PreviewKeyDown;
        // take the nav keys for the focused terminal before the tab control does (Home/End switch tabs).
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            int vk = KeyInterop.VirtualKeyFromKey(e.Key);
            // Standard virtual keys: 0x21–0x28 are PageUp, PageDown, End, Home and the four
            // arrows. Then Tab, Enter, Esc, Backspace and Delete.
            bool nav = (vk >= 0x21 && vk <= 0x28) || vk == 0x09 || vk == 0x0D || vk == 0x1B || vk == 0x08 || vk == 0x2E;
            // Any other key, or any key when the terminal isn't focused, passes through untouched.
            if (!nav || !_control.IsTerminalInputFocused()) return;
            var mods = Keyboard.Modifiers;
            _control.DispatchNavKey(vk, mods.HasFlag(ModifierKeys.Shift), mods.HasFlag(ModifierKeys.Control), mods.HasFlag(ModifierKeys.Alt));
            e.Handled = true;
        }

        protected override void Dispose(bool disposing)
        {
            // Stops the control's sessions and views only on an explicit dispose, not from the
            // finalizer path.
            if (disposing) _control.Cleanup();
            base.Dispose(disposing);
        }
    }
}
