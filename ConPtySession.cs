/*
 * Start wires two anonymous pipes through a Windows pseudo console into a new process. The console
 * reads keystrokes from the input pipe and writes rendered output to the output pipe. The class
 * keeps the ends of those pipes that the console does not use. Write sends UTF-8 text into the
 * console's input, and Resize changes its grid. A reader thread raises Output with a fresh copy of
 * each chunk it reads. Dispose runs only once: it drops subscribers and then releases the pipes,
 * the console, the process and the attribute list on a pool thread.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace ClaudeSpeak
{
    // One Windows pseudo console (ConPTY) running one command line. Output chunks arrive on a
    // background reader thread; every failing Win32 call throws with its error.
    public sealed class ConPtySession : IDisposable
    {
        /// <summary>
        /// Raised on the reader thread, not the caller's, with an array that the handler may keep.
        /// </summary>
        public event Action<byte[]> Output;

        private IntPtr _hpc = IntPtr.Zero;
        private IntPtr _process = IntPtr.Zero;
        private IntPtr _thread = IntPtr.Zero;
        private IntPtr _attrList = IntPtr.Zero;
        private SafeFileHandle _inWrite;
        private SafeFileHandle _outRead;
        private FileStream _input;
        /// <summary>
        /// This is an int rather than a bool so that Interlocked.Exchange can flip it atomically; 1
        /// means disposed.
        /// </summary>
        private int _disposed;

        public void Start(string commandLine, string workingDirectory, short cols, short rows)
        {
            // On the input pipe, the console gets the read end and this class keeps the write end
            // for Write.
            if (!CreatePipe(out var inRead, out _inWrite, IntPtr.Zero, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // On the output pipe it is the reverse: the console writes and ReadLoop reads.
            if (!CreatePipe(out _outRead, out var outWrite, IntPtr.Zero, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Sizes below 1 are raised to 1. For example, cols 0 and rows -3 become a 1x1 console.
            // CreatePseudoConsole returns an HRESULT, which is why it is checked with
            // ThrowExceptionForHR.
            int hr = CreatePseudoConsole(new Coord { X = Math.Max((short)1, cols), Y = Math.Max((short)1, rows) }, inRead, outWrite, 0, out _hpc);
            Marshal.ThrowExceptionForHR(hr);

            // The attribute list that hands the pseudo console to the new process.
            IntPtr size = IntPtr.Zero;
            // With a null list this first call only reports the needed byte count in size, so its
            // false result is ignored.
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
            _attrList = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(_attrList, 1, 0, ref size)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The attribute value is the console handle itself, which is why cbSize is one
            // pointer.
            if (!UpdateProcThreadAttribute(_attrList, 0, (IntPtr)PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE, _hpc, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                throw new Win32Exception(Marshal.GetLastWin32Error());

            var si = new StartupInfoEx();
            si.StartupInfo.cb = Marshal.SizeOf<StartupInfoEx>();
            si.StartupInfo.dwFlags = STARTF_USESTDHANDLES;   // no std handles of ours: the console's own
            si.lpAttributeList = _attrList;
            // An empty working directory becomes null, so the child starts in this process's
            // current directory.
            string cwd = string.IsNullOrEmpty(workingDirectory) ? null : workingDirectory;
            // The command line is passed in a StringBuilder because CreateProcessW may write into
            // that buffer.
            if (!CreateProcessW(null, new StringBuilder(commandLine), IntPtr.Zero, IntPtr.Zero, false,
                    EXTENDED_STARTUPINFO_PRESENT, IntPtr.Zero, cwd, ref si, out var pi))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            _process = pi.hProcess;
            _thread = pi.hThread;

            // The console owns its ends of the pipes now.
            inRead.Dispose();
            // The read loop only sees end-of-file once every write end of the output pipe is
            // closed, so keeping outWrite open here would stall it forever.
            outWrite.Dispose();
            _input = new FileStream(_inWrite, FileAccess.Write);
            // The thread is a background thread so that a session left running cannot keep the
            // host process alive.
            new Thread(ReadLoop) { IsBackground = true, Name = "ConPTY reader" }.Start();
        }

        private void ReadLoop()
        {
            // The buffer is reused for every read, so each chunk is copied before it is handed
            // out.
            var buf = new byte[16384];
            try
            {
                using var fs = new FileStream(_outRead, FileAccess.Read);
                int n;
                // A return of 0 means the console closed its end, which ends the loop.
                while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                {
                    var chunk = new byte[n];
                    Buffer.BlockCopy(buf, 0, chunk, 0, n);
                    // Output is null after Dispose, so chunks that arrive late are dropped.
                    Output?.Invoke(chunk);
                }
            }
            catch { }   // pipe closed: the session ended
        }

        public void Write(string text)
        {
            // A late write to a closed tab's session does nothing.
            if (_disposed != 0 || _input == null || string.IsNullOrEmpty(text)) return;
            var b = Encoding.UTF8.GetBytes(text);
            _input.Write(b, 0, b.Length);
            // Flushing makes each Write reach the console at once instead of waiting in the
            // FileStream buffer.
            _input.Flush();
        }

        public void Resize(short cols, short rows)
        {
            if (_disposed != 0 || _hpc == IntPtr.Zero) return;   // the handle is freed on Dispose
            // Sizes are clamped to at least 1 exactly as in Start. A failing HRESULT throws.
            int hr = ResizePseudoConsole(_hpc, new Coord { X = Math.Max((short)1, cols), Y = Math.Max((short)1, rows) });
            Marshal.ThrowExceptionForHR(hr);
        }

        public void Dispose()
        {
            // Only the first caller gets past this line. Later calls, including concurrent ones,
            // return immediately.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            Output = null;
            // ClosePseudoConsole can wait for the reader to drain: keep it off the caller's thread.
            Task.Run(() =>
            {
                // Input is closed first, then the console, and only then the process is terminated
                // and the read end disposed. Each step is guarded by its own null or zero check,
                // so a session whose Start failed partway can still be disposed.
                try { _input?.Dispose(); } catch { }
                if (_hpc != IntPtr.Zero) ClosePseudoConsole(_hpc);
                if (_process != IntPtr.Zero) { TerminateProcess(_process, 0); CloseHandle(_process); }
                if (_thread != IntPtr.Zero) CloseHandle(_thread);
                try { _outRead?.Dispose(); } catch { }
                if (_attrList != IntPtr.Zero) { DeleteProcThreadAttributeList(_attrList); Marshal.FreeHGlobal(_attrList); }
            });
        }

        private const int PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE = 0x00020016;
        private const uint EXTENDED_STARTUPINFO_PRESENT = 0x00080000;
        private const int STARTF_USESTDHANDLES = 0x00000100;

        /// <summary>
        /// X is the column count and Y the row count.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Coord { public short X; public short Y; }

        /// <summary>
        /// The fields mirror the Win32 STARTUPINFOW layout in order, so reordering or retyping any
        /// of them corrupts the struct passed to CreateProcessW.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        /// <summary>
        /// cb is set to the size of this extended struct, and EXTENDED_STARTUPINFO_PRESENT tells
        /// CreateProcessW to read lpAttributeList.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct StartupInfoEx { public StartupInfo StartupInfo; public IntPtr lpAttributeList; }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CreatePipe(out SafeFileHandle hReadPipe, out SafeFileHandle hWritePipe, IntPtr lpPipeAttributes, int nSize);

        [DllImport("kernel32.dll")]
        private static extern int CreatePseudoConsole(Coord size, SafeFileHandle hInput, SafeFileHandle hOutput, uint dwFlags, out IntPtr phPC);

        [DllImport("kernel32.dll")]
        private static extern int ResizePseudoConsole(IntPtr hPC, Coord size);

        [DllImport("kernel32.dll")]
        private static extern void ClosePseudoConsole(IntPtr hPC);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool InitializeProcThreadAttributeList(IntPtr lpAttributeList, int dwAttributeCount, int dwFlags, ref IntPtr lpSize);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UpdateProcThreadAttribute(IntPtr lpAttributeList, uint dwFlags, IntPtr attribute, IntPtr lpValue, IntPtr cbSize, IntPtr lpPreviousValue, IntPtr lpReturnSize);

        [DllImport("kernel32.dll")]
        private static extern void DeleteProcThreadAttributeList(IntPtr lpAttributeList);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessW(string lpApplicationName, StringBuilder lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment, string lpCurrentDirectory, ref StartupInfoEx lpStartupInfo, out ProcessInformation lpProcessInformation);

        [DllImport("kernel32.dll")]
        private static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
