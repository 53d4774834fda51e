using System;
using System.Collections.Generic;
using System.Linq;

namespace TactDownloader
{
    /// <summary>
    /// Parser for the TACT key = value text format.
    /// Each value is split on spaces, so values are an array.
    /// </summary>
    public sealed class TactConfig
    {
        private readonly Dictionary<string, string[]> _values = new(StringComparer.OrdinalIgnoreCase);

        public TactConfig(string text)
        {
            // Trim drops a trailing '\r', so CRLF text parses the same as LF.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                    continue; // empty line or comment line

                int eq = line.IndexOf('=');
                if (eq < 0)
                    continue; // not a key = value line

                // Everything after the first '=' is the value; a repeated key replaces the earlier
                // one, and an empty value gives an empty array.
                _values[line[..eq].Trim()] = line[(eq + 1)..].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            }
        }

        /// <summary>
        /// A missing key gives an empty array, never null; keys match ignoring case.
        /// </summary>
        public string[] this[string key] => _values.TryGetValue(key, out string[]? vals) ? vals : Array.Empty<string>();

        public string? First(string key) => this[key].FirstOrDefault();

        /// <summary>Second value of a key when it has more than one, otherwise the first.</summary>
        public string? Cdn(string key) => this[key] is { Length: > 1 } v ? v[1] : this[key].FirstOrDefault();
    }
}
