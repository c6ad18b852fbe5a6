using System;
using System.Runtime.InteropServices;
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
            _control = new ClaudeSpeakControl { IsVisualStudioHost = true, OpenInHostEditor = path => VsShellUtilities.OpenDocument(this, path) };
            Content = _control;
        }

        // Visual Studio keeps these keys from a hosted view; hand them to the focused terminal.
        protected override bool PreProcessMessage(ref System.Windows.Forms.Message m)
        {
            const int WM_KEYDOWN = 0x0100;
            int vk = (int)m.WParam.ToInt64();
            bool nav = (vk >= 0x21 && vk <= 0x28) || vk == 0x09 || vk == 0x0D || vk == 0x1B || vk == 0x08 || vk == 0x2E;
            if (m.Msg != WM_KEYDOWN || !nav || !_control.IsTerminalInputFocused()) return base.PreProcessMessage(ref m);
            var keys = System.Windows.Forms.Control.ModifierKeys;
            _control.DispatchNavKey(vk, keys.HasFlag(System.Windows.Forms.Keys.Shift), keys.HasFlag(System.Windows.Forms.Keys.Control), keys.HasFlag(System.Windows.Forms.Keys.Alt));
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _control.Cleanup();
            base.Dispose(disposing);
        }
    }
}
