using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Shared.Tests
{
    /// <summary>
    /// Standard error, the log of every program the tests run in this process, still written through and kept
    /// line by line for the tests to read; installed once, as the test assembly loads.
    /// </summary>
    public sealed class StandardErrorTee : TextWriter
    {
        private static readonly Regex Launch = new Regex("Launching App with URL '(.*)'");

        public static StandardErrorTee Instance { get; private set; }

        private readonly TextWriter _inner;
        private readonly List<string> _lines = new List<string>();
        private readonly HashSet<int> _urlsTaken = new HashSet<int>();

        private StandardErrorTee(TextWriter inner) => _inner = inner;

        [ModuleInitializer]
        internal static void Install()
        {
            Instance = new StandardErrorTee(Console.Error);
            Console.SetError(Instance);
        }

        public override Encoding Encoding => _inner.Encoding;

        public int Count
        {
            get { lock (_lines) return _lines.Count; }
        }

        public override void Write(char value) => _inner.Write(value);

        public override void WriteLine(string value)
        {
            lock (_lines) _lines.Add(value ?? "");
            _inner.WriteLine(value);
        }

        public bool Contains(string text, int from)
        {
            lock (_lines) return _lines.Skip(from).Any(line => line.Contains(text));
        }

        public void WaitFor(string text, int from)
        {
            SessionTests.WaitUntil(() => Contains(text, from), 60);
        }

        /// <summary>
        /// The first address opened in the browser that starts with the prefix and that no earlier call took.
        /// </summary>
        public string WaitForUrl(string prefix)
        {
            string url = null;
            SessionTests.WaitUntil(() =>
            {
                lock (_lines)
                {
                    for (var i = 0; i < _lines.Count && url == null; i++)
                    {
                        var match = Launch.Match(_lines[i]);
                        if (match.Success && match.Groups[1].Value.StartsWith(prefix, StringComparison.Ordinal) && _urlsTaken.Add(i))
                        {
                            url = match.Groups[1].Value;
                        }
                    }
                }

                return url != null;
            }, 60);
            return url;
        }
    }
}
