using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace revit_mcp_plugin.Chat
{
    /// <summary>
    /// Runs the Claude Code CLI for the pane's terminal: its output goes to Output as text, the
    /// page's keystrokes come in through Write. The size is handed to the child as COLUMNS and
    /// LINES; Resize keeps the latest size for the next start.
    /// </summary>
    public sealed class ClaudeTerminal : IDisposable
    {
        readonly object gate = new object();
        Process process;
        StreamWriter input;
        int columns = 80, rows = 24;
        bool disposed;

        public event Action<string> Output;
        public event Action<int> Exited;

        public bool IsRunning
        {
            get { lock (gate) return process != null && !process.HasExited; }
        }

        public void Start(string executable, IEnumerable<string> arguments, string workingDirectory,
            IDictionary<string, string> environment, int columns, int rows)
        {
            lock (gate)
            {
                if (disposed) throw new ObjectDisposedException(nameof(ClaudeTerminal));
                if (process != null) throw new InvalidOperationException("The terminal is already running.");
                this.columns = columns; this.rows = rows;
                var info = new ProcessStartInfo(executable)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = workingDirectory,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = new UTF8Encoding(false),
                    StandardErrorEncoding = new UTF8Encoding(false)
                };
                foreach (var argument in arguments) info.ArgumentList.Add(argument);
                // Like CodexChat, the child sees only the environment the session built.
                info.Environment.Clear();
                foreach (var item in environment) info.Environment[item.Key] = item.Value;
                info.Environment["COLUMNS"] = columns.ToString(CultureInfo.InvariantCulture);
                info.Environment["LINES"] = rows.ToString(CultureInfo.InvariantCulture);
                var started = Process.Start(info) ?? throw new IOException("Could not start Claude Code.");
                process = started;
                input = new StreamWriter(started.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
                var stdout = Pump(started.StandardOutput);
                var stderr = Pump(started.StandardError);
                // Exited is raised once both streams are drained, so no output arrives after it.
                _ = Task.Run(async () =>
                {
                    await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
                    started.WaitForExit();
                    int code = started.ExitCode;
                    lock (gate) if (!ReferenceEquals(process, started)) return;
                    Exited?.Invoke(code);
                });
            }
        }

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
                if (input == null || process == null || process.HasExited) return;
                try { input.Write(text); }
                catch (Exception error) when (error is IOException || error is ObjectDisposedException) { }
            }
        }

        public void Resize(int columns, int rows)
        {
            if (columns < 1 || rows < 1) throw new ArgumentOutOfRangeException(nameof(columns), "The terminal size must be positive.");
            lock (gate) { this.columns = columns; this.rows = rows; }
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
            try { if (old != null && !old.HasExited) old.Kill(true); } catch (InvalidOperationException) { }
            old?.Dispose();
        }
    }
}
