/*
 * A Dictionary whose indexer returns the default value, null for reference types, for a missing
 * key instead of throwing, and whose setter adds or replaces.
 */
namespace Utility
{
    using System.Collections.Generic;

    public class NullDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
        /// <summary>
        /// This indexer hides the base one only when the static type is NullDictionary; code
        /// holding the object as a Dictionary still throws on missing keys.
        /// </summary>
        public new TValue this[TKey index] {
            get {
                TValue value;
                TryGetValue(index, out value);
                return value;
            }
            set {
                base[index] = value;
            }
        }

        /// <summary>
        /// Reads alternating keys and values, so {"a","1","b","2"} gives a:1 and b:2. An odd-length
        /// array throws on the last key.
        /// </summary>
        public static NullDictionary<string, string> CreateFromArray(string[] str) {
            var dict = new NullDictionary<string, string>();
            for(int i = 0; i < str.Length; i += 2) {
                dict[str[i]] = str[i + 1];
            }
            return dict;
        }
    }
}
