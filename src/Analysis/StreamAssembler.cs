/*
 * Collects entries keyed by integer id from dictionary-shaped input, accumulating each entry's
 * key, title, text and payload, and then returns them either as ConfigEntry results or as an array
 * of dictionaries. LoadEntries, LoadNewEntries and ApplyEntry create or update entries, while
 * AppendFragment and AppendText add text to them. Entries flagged complete carry only text.
 * Incomplete entries that have a title are the structured items that CollectResults and Serialize
 * return. TotalChars is a running character count raised by several of these calls, and nothing
 * here lowers it, even when an entry is removed.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Analysis
{
    internal sealed class StreamAssembler
    {
        /// <summary>
        /// Kind starts as Resources.Strings.cgo(), the same value ApplyEntry matches to set the key
        /// and title.
        /// </summary>
        private sealed class PendingEntry
        {
            public int Id;
            public string Key;
            public string Title;
            public string Kind = Resources.Strings.cgo();
            public readonly StringBuilder Text = new StringBuilder();
            public object Payload;
            public bool IsComplete;
        }

        /// <summary>
        /// SortedDictionary keeps entries in ascending id order, so CollectResults and Serialize
        /// emit them sorted by id.
        /// </summary>
        private readonly SortedDictionary<int, PendingEntry> entries = new SortedDictionary<int, PendingEntry>();
        /// <summary>
        /// Ids generated for input without an explicit id start here and go up by one per generated
        /// entry, e.g. 100000, then 100001.
        /// </summary>
        private int nextId = 100000;
        public int TotalChars;

        // tem algum dado estruturado?
        public bool HasPendingTitle()
        {
            // Uses the same filter as CollectResults: the entry is not complete and its title is
            // non-empty.
            return entries.Values.Any(o => !o.IsComplete && !string.IsNullOrEmpty(o.Title));
        }

        private static string GetString(Dictionary<string, object> o, string p)
        {
            object q;
            // Returns null for a null dictionary, a missing key or a null value, so callers can
            // pass an absent nested dictionary straight in.
            if (o == null || !o.TryGetValue(p, out q) || q == null) return null;
            return Convert.ToString(q, CultureInfo.InvariantCulture);
        }

        private PendingEntry GetOrCreate(int o)
        {
            PendingEntry p;
            // Reuses an existing entry with this id, so a repeated id merges into one entry
            // instead of replacing it.
            if (!entries.TryGetValue(o, out p)) entries[o] = p = new PendingEntry { Id = o };
            return p;
        }

        public void LoadEntries(object[] o)
        {
            if (o == null) return;
            foreach (var q in o.OfType<Dictionary<string, object>>())
            {
                // Uses the explicit id when it is present and non-null, otherwise takes the next
                // generated id; a value Convert.ToInt32 cannot convert throws.
                int r = (q.ContainsKey(Resources.Strings.chg()) && q[Resources.Strings.chg()] != null)
                    ? Convert.ToInt32(q[Resources.Strings.chg()], CultureInfo.InvariantCulture) : nextId++;
                var s = GetOrCreate(r);
                var t = GetString(q, Resources.Strings.Bgr());
                // An empty key or title leaves the earlier value in place, so reloading merges
                // rather than clears.
                if (!string.IsNullOrEmpty(t)) s.Key = t;
                Dictionary<string, object> u;
                object v;
                u = q.TryGetValue(Resources.Strings.cgB(), out v) ? v as Dictionary<string, object> : null;
                var w = GetString(u, Resources.Strings.BgS());
                if (!string.IsNullOrEmpty(w)) { s.Title = w; TotalChars += w.Length; }
                object x;
                if (u != null && u.TryGetValue(Resources.Strings.cgU(), out x) && x != null)
                {
                    // Non-string values are serialized so they can be appended as text; either way
                    // their length is added to TotalChars.
                    var z = (x as string) ?? ChatApi.CreateJsonSerializer().Serialize(x);
                    s.Text.Append(z); TotalChars += z.Length;
                }
                // Payload is set whenever the key exists, even when its value is null.
                if (q.ContainsKey(Resources.Strings.cHE())) s.Payload = q[Resources.Strings.cHE()];
            }
        }

        public void LoadNewEntries(object[] o)
        {
            if (o == null) return;
            foreach (var q in o.OfType<Dictionary<string, object>>())
            {
                // Always takes a fresh generated id, so these inputs never merge with existing
                // entries.
                var s = GetOrCreate(nextId++);
                Dictionary<string, object> t;
                object u;
                t = q.TryGetValue(Resources.Strings.cgB(), out u) ? u as Dictionary<string, object> : null;
                s.Title = GetString(t, Resources.Strings.BgS());
                s.Key = Resources.Strings.cHd() + s.Id.ToString();
                object v, bb;
                v = (t != null && t.TryGetValue(Resources.Strings.cgU(), out bb)) ? bb : null;
                // Missing text falls back to Resources.Strings.Css(), the same default
                // CollectResults uses for empty text.
                string r = (v != null) ? ((v as string) ?? ChatApi.CreateJsonSerializer().Serialize(v)) : Resources.Strings.Css();
                s.Text.Append(r);
                TotalChars += r.Length + (s.Title ?? Resources.Strings.q()).Length;
            }
        }

        public void ApplyEntry(int o, Dictionary<string, object> p)
        {
            if (p == null) return;
            var q = GetOrCreate(o);
            var r = GetString(p, Resources.Strings.yy());
            // The kind selects the action: cgo() sets key and title, Byg() marks the entry
            // complete and appends text, and any other kind removes the entry.
            if (r == Resources.Strings.cgo())
            {
                // Unlike LoadEntries, this overwrites key and title even with null.
                q.Key = GetString(p, Resources.Strings.Bgr());
                q.Title = GetString(p, Resources.Strings.BgS());
                TotalChars += (q.Title ?? Resources.Strings.q()).Length;
            }
            else if (r == Resources.Strings.Byg())
            {
                q.IsComplete = true;
                var s = GetString(p, Resources.Strings.Byg());
                if (!string.IsNullOrEmpty(s)) q.Text.Append(s);
            }
            else entries.Remove(o);
        }

        public void AppendFragment(int o, string p)
        {
            if (string.IsNullOrEmpty(p)) return;
            // A fragment for an unknown id creates a complete entry; fragments for an existing
            // incomplete entry are dropped.
            if (!entries.TryGetValue(o, out var q)) { q = GetOrCreate(o); q.IsComplete = true; }
            if (q.IsComplete) q.Text.Append(p);
        }

        public void AppendText(int o, string p)
        {
            if (string.IsNullOrEmpty(p)) return;
            // Appends to any entry, complete or not, creating it if needed.
            GetOrCreate(o).Text.Append(p); TotalChars += p.Length;
        }

        public List<ConfigEntry> CollectResults()
        {
            // A missing key falls back to cHd() plus the id, the same form of key that
            // LoadNewEntries assigns.
            return entries.Values.Where(o => !o.IsComplete && !string.IsNullOrEmpty(o.Title))
                .Select(o => new ConfigEntry
                {
                    Name = string.IsNullOrEmpty(o.Key) ? Resources.Strings.cHd() + o.Id.ToString() : o.Key,
                    Title = o.Title,
                    Description = o.Text.Length == 0 ? Resources.Strings.Css() : o.Text.ToString(),
                    Payload = o.Payload
                }).ToList();
        }

        public object Serialize()
        {
            var p = new List<object>();
            foreach (var q in entries.Values)
            {
                if (q.IsComplete)
                {
                    // Complete entries with no text are left out.
                    if (q.Text.Length > 0) p.Add(new Dictionary<string, object>
                    { [Resources.Strings.yy()] = Resources.Strings.Byg(), [Resources.Strings.Byg()] = q.Text.ToString() });
                }
                else if (!string.IsNullOrEmpty(q.Title))
                {
                    object r = null;
                    // If the text cannot be deserialized, the exception is caught and an empty
                    // dictionary is written in its place.
                    try { r = ChatApi.CreateJsonSerializer().Deserialize(q.Text.Length == 0 ? Resources.Strings.Css() : q.Text.ToString()); } catch { }
                    p.Add(new Dictionary<string, object>
                    {
                        [Resources.Strings.yy()] = Resources.Strings.cgo(),
                        [Resources.Strings.Bgr()] = q.Key,
                        [Resources.Strings.BgS()] = q.Title,
                        [Resources.Strings.d()] = r ?? new Dictionary<string, object>()
                    });
                }
            }
            return p.ToArray();
        }
    }
}
