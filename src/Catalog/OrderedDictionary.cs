using System.Collections;
using System.Collections.Generic;

namespace Catalog
{
    // A dictionary that keeps its keys in the order they were first added.
    public class OrderedDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        /// <summary>
        /// Invariant: order holds exactly the keys of values, each once.
        /// </summary>
        private readonly Dictionary<TKey, TValue> values = new Dictionary<TKey, TValue>();

        private readonly List<TKey> order = new List<TKey>();

        public void Add(TKey key, TValue value)
        {
            // A duplicate key throws here, before order is touched, so the two collections stay in
            // step.
            values.Add(key, value);
            order.Add(key);
        }

        // Replaces the value of a known key in its place, or adds the key at the end.
        public void Set(TKey key, TValue value)
        {
            // A known key keeps its position; only a new key goes to the end.
            if (!values.ContainsKey(key))
                order.Add(key);
            values[key] = value;
        }

        public TValue Get(TKey key)
        {
            return values[key];
        }

        public bool ContainsKey(TKey key)
        {
            return values.ContainsKey(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            return values.TryGetValue(key, out value);
        }

        public TValue GetValueOrDefault(TKey key, TValue defaultValue)
        {
            return values.TryGetValue(key, out TValue value) ? value : defaultValue;
        }

        // The value of a known key, or the given value, added under the key.
        public TValue GetOrAdd(TKey key, TValue value)
        {
            if (values.TryGetValue(key, out TValue existing))
                return existing;
            Add(key, value);
            return value;
        }

        public int GetCount()
        {
            return order.Count;
        }

        public List<TKey> Keys()
        {
            // A copy, so changing the returned list does not change the order.
            return new List<TKey>(order);
        }

        public List<TValue> Values()
        {
            List<TValue> result = new List<TValue>(order.Count);
            foreach (TKey key in order)
                result.Add(values[key]);
            return result;
        }

        public bool Remove(TKey key)
        {
            if (!values.Remove(key))
                return false;
            // Linear in the number of keys.
            order.Remove(key);
            return true;
        }

        public void Clear()
        {
            values.Clear();
            order.Clear();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            // Changing the dictionary while enumerating makes the underlying list enumerator
            // throw.
            foreach (TKey key in order)
                yield return new KeyValuePair<TKey, TValue>(key, values[key]);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
