/*
 * Exception that carries a numeric error code and, optionally, a context string and a details
 * dictionary. GetInt and GetString read details leniently, returning the default or null when
 * details are missing, the key is absent, the value is null or conversion throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Catalog
{
    internal class CodedException : Exception
    {
        public int ErrorCode;
        public string Context;
        public Dictionary<string, object> Details;
        /// <summary>
        /// With this constructor, Context and Details stay null, so the getters return their
        /// defaults.
        /// </summary>
        public CodedException(int code, string message) : base(message) {
            ErrorCode = code;
        }
        public CodedException(int code, string message, string context, Dictionary<string, object> details) : base(message) {
            ErrorCode = code;
            Context = context;
            Details = details;
        }
        public int GetInt(string key, int defaultValue) {
            try {
                if (Details != null && Details.TryGetValue(key, out object value) && value != null) {
                    // A value of "42" gives 42. A value of "abc" throws inside Convert, and the
                    // empty catch turns that into defaultValue.
                    return Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            } catch {
            }
            return defaultValue;
        }
        public string GetString(string key) {
            try {
                if (Details != null && Details.TryGetValue(key, out object value) && value != null) {
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            } catch {
            }
            return null;
        }
    }
}
