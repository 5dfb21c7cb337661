using System;
using System.Collections.Generic;

namespace Common.Collections
{
    /// <summary>
    /// This static class contains delegates used for manipulating a trie.
    /// </summary>
    public static class PrefixTrie
    {
        /// <summary>
        /// Delegate to determine whether a value of the argument/value type is "empty" for pruning.  If a value is empty, prune it and stop searching.
        /// </summary>
        /// <param name="value">Value to examine</param>
        /// <typeparam name="V">Current value type</typeparam>
        /// <returns>True to prune, false otherwise</returns>
        public delegate bool EmptyFunc<V>(V value);

        /// <summary>
        /// Delegate to break searching for more entries with a value of the specified type.
        /// </summary>
        /// <param name="value">Value to test</param>
        /// <typeparam name="Atom">The type used internally to cache the atom in an entry</typeparam>
        /// <returns>True to break, false otherwise</returns>
        public delegate bool Break<Atom>(Atom value);

        /// <summary>
        /// Delegate to compute the length of a key.
        /// </summary>
        /// <param name="key">The key used to index into the IDictionary</param>
        /// <typeparam name="K">The type (C#) of the key</typeparam>
        /// <returns>The length of the key in atoms</returns>
        public delegate int LengthFunc<K>(K key);

        /// <summary>
        /// Delegate to extract atoms from the key (per subtype) at an index.
        /// </summary>
        /// <param name="key">The key from which to extract the atom</param>
        /// <param name="index">The index of the key to extract the atom at</param>
        /// <typeparam name="K">The key's type</typeparam>
        /// <typeparam name="Atom">The atom's type</typeparam>
        /// <returns>The atom at the index provided</returns>
        public delegate Atom AtomFunc<K, Atom>(K key, int index);

        /// <summary>
        /// Delegate to determine whether a value should be "skipped" or not.  If a value is to be skipped,
        /// this delegate simply skips it.
        /// </summary>
        /// <param name="value">Value to evaluate</param>
        /// <typeparam name="Atom">The atom type of the value</typeparam>
        /// <returns>True to skip, false otherwise</returns>
        public delegate bool Skip<Atom>(Atom value);
    }
}
