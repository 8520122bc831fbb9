/*
 * Runs the Claude Code client as a child process and relays text both ways. Start picks a Windows
 * pseudo console or redirected pipes, and one or more Pump tasks raise Output with whatever text
 * arrives, in chunks of any length. A watcher task raises Exited once, after the process ends and
 * its output is drained, unless Dispose came first. All mutable state sits behind one lock, so
 * Write, Resize and Dispose may come from any thread; Output and Exited are raised on thread-pool
 * threads.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace revit_mcp_plugin.Chat
{
    /// <summary>
    /// Runs the Claude Code CLI for the pane's terminal: its output goes to Output as text, the
    /// page's keystrokes come in through Write. On Windows the client runs in a pseudo console of
    /// the page's size, which Resize changes; elsewhere it runs on plain pipes, with the size
    /// handed over as COLUMNS and LINES at start.
    /// </summary>
    public sealed class ClaudeTerminal : IDisposable
    {
        /// <summary>
        /// Guards process, input, console and disposed; every read or write of them outside Start's
        /// own setup takes this lock.
        /// </summary>
        readonly object gate = new object();
        Process process;
        StreamWriter input;
        /// <summary>
        /// The pseudo console handle, or IntPtr.Zero when there is none: never on other platforms,
        /// and again after the process exits or Dispose runs.
        /// </summary>
        IntPtr console;
        bool disposed;

        public event Action<string> Output;
        public event Action<int> Exited;

        public bool IsRunning
        {
            // False before Start, after Dispose and once the child has exited.
            get { lock (gate) return process != null && !process.HasExited; }
        }

        public void Start(string executable, IEnumerable<string> arguments, string workingDirectory,
            IDictionary<string, string> environment, int columns, int rows)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(ClaudeTerminal));
                // Start works once per instance: process is only reset by Dispose, which also
                // blocks any later Start.
                if (process != null) throw new InvalidOperationException("The terminal is already running.");
                // No byte-order mark, so the child's input does not begin with one.
                var utf8 = new UTF8Encoding(false);
                Process started;
                Task pumps;
                if (OperatingSystem.IsWindows())
                {
                    started = PseudoConsole.Start(executable, arguments, workingDirectory, environment, columns, rows,
                        out console, out Stream stdin, out Stream stdout);
                    input = new StreamWriter(stdin, utf8) { AutoFlush = true };
                    // The pseudo console merges the client's output and errors into one stream, so
                    // one pump is enough.
                    pumps = Pump(new StreamReader(stdout, utf8));
                }
                else
                {
                    var info = new ProcessStartInfo(executable)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        WorkingDirectory = workingDirectory,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        StandardOutputEncoding = utf8,
                        StandardErrorEncoding = utf8
                    };
                    // ArgumentList passes each argument unsplit; on Windows the quoting is done by
                    // Quote instead.
                    foreach (var argument in arguments) info.ArgumentList.Add(argument);
                    // Like CodexChat, the child sees only the environment the session built.
                    info.Environment.Clear();
                    foreach (var item in environment) info.Environment[item.Key] = item.Value;
                    // These follow the session's values, so they override any COLUMNS or LINES it
                    // set.
                    info.Environment["COLUMNS"] = columns.ToString(CultureInfo.InvariantCulture);
                    info.Environment["LINES"] = rows.ToString(CultureInfo.InvariantCulture);
                    started = Process.Start(info) ?? throw new IOException("Could not start Claude Code.");
                    input = new StreamWriter(started.StandardInput.BaseStream, utf8) { AutoFlush = true };
                    // Errors are relayed through Output too, interleaved with normal output in the
                    // order the chunks arrive.
                    pumps = Task.WhenAll(Pump(started.StandardOutput), Pump(started.StandardError));
                }
                process = started;
                // Exited is raised once the output is drained, so no output arrives after it. A
                // pseudo console keeps its output open until it is closed, so it is closed first.
                _ = Task.Run(async () =>
                {
                    await started.WaitForExitAsync().ConfigureAwait(false);
                    // If Dispose already cleared process, it owns closing the console, so the
                    // watcher leaves it alone.
                    lock (gate) if (ReferenceEquals(process, started)) { PseudoConsole.Close(console); console = IntPtr.Zero; }
                    await pumps.ConfigureAwait(false);
                    // After Dispose, process no longer matches, so Exited is not raised for a
                    // terminal the owner has let go.
                    lock (gate) if (!ReferenceEquals(process, started)) return;
                    Exited?.Invoke(started.ExitCode);
                });
            }
        }

        /// <summary>
        /// Each chunk holds up to 4096 characters and may end mid-line or mid-escape sequence;
        /// Output handlers must not assume whole lines. A read of zero ends the pump.
        /// </summary>
        Task Pump(StreamReader reader) => Task.Run(async () =>
        {
            var buffer = new char[4096];
            try
            {
                int count;
                while ((count = await reader.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                    Output?.Invoke(new string(buffer, 0, count));
            }
            catch (Exception error) when (error is IOException || error is ObjectDisposedException) { }
        });

        public void Write(string text)
        {
            lock (gate)
            {
                // Keystrokes before Start, after exit or after Dispose are dropped silently.
                // AutoFlush sends each write to the child at once.
                if (input == null || process == null || process.HasExited) return;
                try { input.Write(text); }
                catch (Exception error) when (error is IOException || error is ObjectDisposedException) { }
            }
        }

        public void Resize(int columns, int rows)
        {
            // Checked before the lock so bad sizes fail even when there is no console to resize.
            if (columns < 1 || rows < 1) throw new ArgumentOutOfRangeException(nameof(columns), "The terminal size must be positive.");
            // Without a pseudo console this does nothing; in pipe mode the size is fixed by
            // COLUMNS and LINES at start.
            lock (gate) if (console != IntPtr.Zero) PseudoConsole.Resize(console, columns, rows);
        }

        public void Dispose()
        {
            Process old;
            lock (gate)
            {
                if (disposed) return;
                disposed = true;
                old = process; process = null;
                try { input?.Dispose(); } catch (IOException) { }
                input = null;
            }
            // Killing outside the lock keeps Write and the watcher from blocking on it; Kill(true)
            // also ends the client's child processes.
            try { if (old != null && !old.HasExited) old.Kill(true); } catch (InvalidOperationException) { }
            lock (gate) { PseudoConsole.Close(console); console = IntPtr.Zero; }
            old?.Dispose();
        }

        /// <summary>The Windows pseudo console (ConPTY) a terminal client runs in.</summary>
        static class PseudoConsole
        {
            /// <summary>
            /// Creation flags: the extended startup block carries the console attribute, and the
            /// environment block is UTF-16.
            /// </summary>
            const uint ExtendedStartupInfoPresent = 0x00080000, CreateUnicodeEnvironment = 0x00000400;
            static readonly IntPtr AttributePseudoConsole = (IntPtr)0x00020016;

            internal static Process Start(string executable, IEnumerable<string> arguments, string workingDirectory,
                IDictionary<string, string> environment, int columns, int rows, out IntPtr console, out Stream input, out Stream output)
            {
                // Two anonymous pipes: the console reads keystrokes from inputRead and writes
                // screen output to outputWrite.
                if (!CreatePipe(out SafeFileHandle inputRead, out SafeFileHandle inputWrite, IntPtr.Zero, 0)
                    || !CreatePipe(out SafeFileHandle outputRead, out SafeFileHandle outputWrite, IntPtr.Zero, 0))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                int result = CreatePseudoConsole(Size(columns, rows), inputRead, outputWrite, 0, out console);
                // The console holds its own copies of its ends of the pipes.
                inputRead.Dispose();
                outputWrite.Dispose();
                // On failure the plugin's ends are released too, so nothing leaks before the
                // exception.
                if (result != 0) { inputWrite.Dispose(); outputRead.Dispose(); throw new Win32Exception(result); }
                input = new FileStream(inputWrite, FileAccess.Write);
                output = new FileStream(outputRead, FileAccess.Read);

                IntPtr size = IntPtr.Zero;
                // This first call only reports the size the list needs; its false result is
                // expected and ignored.
                InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
                IntPtr attributes = Marshal.AllocHGlobal(size);
                // Windows expects the block sorted by name, case-insensitively, each entry ending
                // in a null and the block in one more. For A=1 and b=2 the text is "A=1\0b=2\0\0".
                string block = string.Concat(environment.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase).Select(e => e.Key + "=" + e.Value + "\0")) + "\0";
                IntPtr environmentBlock = Marshal.StringToHGlobalUni(block);
                try
                {
                    if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size)
                        || !UpdateProcThreadAttribute(attributes, 0, AttributePseudoConsole, console, (IntPtr)IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    var startup = new StartupInfoEx { AttributeList = attributes };
                    // The extended structure's size tells CreateProcessW that the attribute list
                    // follows.
                    startup.StartupInfo.Size = Marshal.SizeOf<StartupInfoEx>();
                    var commandLine = new StringBuilder(string.Join(" ", new[] { executable }.Concat(arguments).Select(Quote)));
                    // Handles are not inherited; the child reaches the console only through the
                    // attribute.
                    if (!CreateProcessW(executable, commandLine, IntPtr.Zero, IntPtr.Zero, false, ExtendedStartupInfoPresent | CreateUnicodeEnvironment,
                            environmentBlock, workingDirectory, ref startup, out ProcessInformation started))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    // The Process opens its own handle before this one closes, so its exit code stays readable.
                    try { var child = Process.GetProcessById(started.ProcessId); _ = child.SafeHandle; return child; }
                    finally { CloseHandle(started.Thread); CloseHandle(started.Process); }
                }
                catch
                {
                    // The console handle is cleared so the caller's out value cannot be closed
                    // twice.
                    input.Dispose(); output.Dispose(); Close(console); console = IntPtr.Zero;
                    throw;
                }
                finally
                {
                    // The list, the attribute memory and the environment copy are freed whether or
                    // not the process started.
                    DeleteProcThreadAttributeList(attributes);
                    Marshal.FreeHGlobal(attributes);
                    Marshal.FreeHGlobal(environmentBlock);
                }
            }

            internal static void Resize(IntPtr console, int columns, int rows) => ResizePseudoConsole(console, Size(columns, rows));

            internal static void Close(IntPtr console)
            {
                if (console != IntPtr.Zero) ClosePseudoConsole(console);
            }

            /// <summary>
            /// Packs a COORD: rows in the high 16 bits, columns in the low, each clamped to
            /// short.MaxValue. For 120 columns and 30 rows: 30 &lt;&lt; 16 is 1966080, or 120 gives
            /// 1966200.
            /// </summary>
            static int Size(int columns, int rows) => (Math.Min(rows, short.MaxValue) << 16) | Math.Min(columns, short.MaxValue);

            /// <summary>Windows command-line quoting: an argument with spaces or quotes is quoted, and
            /// the backslashes before a quote are doubled.</summary>
            static string Quote(string argument)
            {
                // An empty argument still gets quoted, as "", so it is not lost from the command
                // line.
                if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '"' }) < 0) return argument;
                var quoted = new StringBuilder("\"");
                for (int i = 0; i < argument.Length; i++)
                {
                    int slashes = 0;
                    while (i < argument.Length && argument[i] == '\\') { slashes++; i++; }
                    // Backslashes at the end precede the closing quote, so they are doubled; a\
                    // becomes "a\\" when quoting is needed.
                    if (i == argument.Length) { quoted.Append('\\', slashes * 2); break; }
                    // Before a quote the backslashes are doubled and one more escapes it: a\"b
                    // becomes "a\\\"b".
                    if (argument[i] == '"') quoted.Append('\\', slashes * 2 + 1).Append('"');
                    else quoted.Append('\\', slashes).Append(argument[i]);
                }
                return quoted.Append('"').ToString();
            }

            /// <summary>
            /// Field order and types follow the Win32 STARTUPINFOW layout, which the marshaller
            /// must reproduce exactly.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            struct StartupInfo
            {
                public int Size;
                public string Reserved, Desktop, Title;
                public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
                public short ShowWindow, Reserved2;
                public IntPtr Reserved3, StdInput, StdOutput, StdError;
            }

            [StructLayout(LayoutKind.Sequential)]
            struct StartupInfoEx
            {
                public StartupInfo StartupInfo;
                public IntPtr AttributeList;
            }

            [StructLayout(LayoutKind.Sequential)]
            struct ProcessInformation
            {
                public IntPtr Process, Thread;
                public int ProcessId, ThreadId;
            }

            [DllImport("kernel32.dll", SetLastError = true)]
            static extern bool CreatePipe(out SafeFileHandle read, out SafeFileHandle write, IntPtr attributes, int size);
            /// <summary>
            /// Returns zero on success and an error code otherwise, which is why it is not read
            /// through GetLastWin32Error.
            /// </summary>
            [DllImport("kernel32.dll")]
            static extern int CreatePseudoConsole(int size, SafeFileHandle input, SafeFileHandle output, uint flags, out IntPtr console);
            [DllImport("kernel32.dll")]
            static extern int ResizePseudoConsole(IntPtr console, int size);
            [DllImport("kernel32.dll")]
            static extern void ClosePseudoConsole(IntPtr console);
            [DllImport("kernel32.dll", SetLastError = true)]
            static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
            [DllImport("kernel32.dll", SetLastError = true)]
            static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returnSize);
            [DllImport("kernel32.dll")]
            static extern void DeleteProcThreadAttributeList(IntPtr list);
            [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            static extern bool CreateProcessW(string application, StringBuilder commandLine, IntPtr processAttributes, IntPtr threadAttributes,
                bool inheritHandles, uint flags, IntPtr environment, string directory, ref StartupInfoEx startup, out ProcessInformation information);
            [DllImport("kernel32.dll")]
            static extern bool CloseHandle(IntPtr handle);
        }
    }
}
