/*
 * Once Visual Studio loads the package in the background, InitializeAsync switches to the UI
 * thread and adds one menu command. That command opens the Claude Speak tool window, or brings it
 * forward if it already exists, without blocking the shell. The command is routed by the
 * CommandSet GUID and ShowToolWindowId pair.
 */
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace ClaudeSpeak
{
    // The package Visual Studio loads: registers the tool window and View > Other Windows > Claude Speak.
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [Guid(PackageGuidString)]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [ProvideToolWindow(typeof(ClaudeSpeakToolWindow))]
    public sealed class ClaudeSpeakPackage : AsyncPackage
    {
        public const string PackageGuidString = "5a8c3c2e-6f1d-4b7a-9c2e-3d4f5a6b7c80";
        public static readonly Guid CommandSet = new Guid("5a8c3c2e-6f1d-4b7a-9c2e-3d4f5a6b7c81");
        /// <summary>
        /// Together with CommandSet, this id is the CommandID that the command below is registered
        /// under.
        /// </summary>
        public const int ShowToolWindowId = 0x0100;

        protected override async Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            // The menu command service is fetched and used on the UI thread.
            await JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);
            // If the service is missing or is not an OleMenuCommandService, no command is added
            // and the menu item does nothing. The handler discards the joinable task, so the click
            // returns at once. Instance id 0 with create set to true reuses the single window pane
            // or makes it.
            if (await GetServiceAsync(typeof(IMenuCommandService)) is OleMenuCommandService commands)
                commands.AddCommand(new MenuCommand((s, e) => _ = JoinableTaskFactory.RunAsync(() => ShowToolWindowAsync(typeof(ClaudeSpeakToolWindow), 0, true, DisposalToken)),
                    new CommandID(CommandSet, ShowToolWindowId)));
        }
    }
}
