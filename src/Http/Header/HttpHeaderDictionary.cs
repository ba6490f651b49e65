/*
 * Stores headers by name, and a later Add replaces an earlier value. Lookups either throw, return
 * null, or report success with a -1 fallback.
 */
using System.Collections.Generic;
using Shared.Debug;

namespace Shared.Http.Header
{
    /// <summary>
    /// Represents a header as a dictionary.
    /// Header 'content-type: text/html' becomes {'content-type', 'text/html'}.
    /// </summary>
    public class HttpHeaderDictionary
    {
        /// <summary>
        /// Returns the live dictionary rather than a copy, so callers can change it directly.
        /// </summary>
        public Dictionary<string, string> Headers
        {
            get => _headers;
        }
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public HttpHeaderDictionary()
        {
        }

        public HttpHeaderDictionary(HttpHeaderDictionary dictionary)
        {
            // Copies the entries, so either instance can change afterwards without affecting the
            // other.
            _headers = new Dictionary<string, string>(dictionary._headers);
        }

        public void Add(string name, string value)
        {
            // Names are compared case-sensitively, so 'Content-Length' and 'content-length' are
            // kept as two separate entries.
            var alreadyAdded = _headers.TryGetValue(name, out _);
            if (alreadyAdded)
            {
                Log.Debug("We already have a key for " + name + " overwriting...");
                _headers.Remove(name);
            }

            _headers.Add(name, value);
        }

        public void Add(string name, int value)
        {
            Add(name, value.ToString());
        }

        public bool Exists(string name)
        {
            return _headers.ContainsKey(name);
        }

        public string Get(string name)
        {
            // Throws KeyNotFoundException when the name is missing; Exists or GetString avoid
            // that.
            return _headers[name];
        }

        public bool GetInt(string name, out int intValue)
        {
            // Example: a value of '42' yields true and 42, while a missing header or a value of
            // 'abc' yields false and -1.
            var success = _headers.TryGetValue(name, out var value);

            if (!success)
            {
                intValue = -1;
                return false;
            }

            if (!int.TryParse(value, out intValue))
            {
                intValue = -1;
                return false;
            }

            return true;
        }

        public string GetString(string name)
        {
            var success = _headers.TryGetValue(name, out var value);
            if (!success)
            {
                return null;
            }

            return value;
        }
    }
}
