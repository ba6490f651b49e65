/*
 * Runs one program from stubs/ under dotnet as a child process, with the repository root as its
 * working directory, and gathers every line it writes to standard output or standard error. Each
 * line goes to two places. Output keeps all of them for timeout messages. The blocking queue is
 * consumed by WaitForLine, so each line is returned by at most one call. Dispose kills the process
 * tree.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Shared.Tests
{
    /// <summary>
    /// One of the stand-in programs under stubs/, started from its build output with its own
    /// command line; its output lines are kept for the test to read.
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Five levels up from the test build output, for example from
        /// tests/Shared.Tests/bin/Debug/net10.0/ to the repository root.
        /// </summary>
        public static readonly string RepositoryRoot = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        private readonly Process _process;
        private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

        public ConcurrentQueue<string> Output { get; } = new ConcurrentQueue<string>();

        public StandIn(string name, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = RepositoryRoot
            };
            // The program must already be built in Debug for net10.0 at
            // stubs/name/bin/Debug/net10.0/name.dll.
            start.ArgumentList.Add(Path.Combine(RepositoryRoot, "stubs", name, "bin", "Debug", "net10.0", name + ".dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => Keep(e.Data);
            _process.ErrorDataReceived += (_, e) => Keep(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        private void Keep(string line)
        {
            // A null line marks the end of the stream and is not kept.
            if (line == null) return;
            Output.Enqueue(line);
            _lines.Add(line);
        }

        /// <summary>
        /// The first output line from now on that contains the text.
        /// </summary>
        public string WaitForLine(string text, int timeoutSeconds = 60)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            // Lines taken without a match are dropped. This first loop ends at the first pause of
            // 200 ms, and the second loop keeps polling until the deadline.
            while (DateTime.UtcNow < deadline && _lines.TryTake(out var line, TimeSpan.FromMilliseconds(200)))
            {
                if (line.Contains(text)) return line;
            }

            while (DateTime.UtcNow < deadline)
            {
                if (_lines.TryTake(out var line, TimeSpan.FromMilliseconds(200)) && line.Contains(text)) return line;
            }

            // The message ends with the last 40 lines of output.
            throw new TimeoutException($"No line with '{text}'. Output:\n" + string.Join("\n", Output.TakeLast(40)));
        }

        public void Dispose()
        {
            // Kills the whole process tree. An InvalidOperationException from Kill is ignored so
            // the process object is still disposed.
            try { _process.Kill(true); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }
}
