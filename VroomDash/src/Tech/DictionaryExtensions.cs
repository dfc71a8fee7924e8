using System;
using System.Collections.Generic;

namespace VroomDash.Tech
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Adds an element with the provided key and value to the dico.
        /// If key already exists, Replace value.
        /// </summary>
        public static void AddOrReplace<TKey, TValue>(this Dictionary<TKey, TValue> dico, TKey key, TValue value)
        {
            // Null keys are rejected up front so Add's own ArgumentNullException never reaches the
            // catch below and gets mistaken for a duplicate key.
            if (key == null)
                throw new ArgumentNullException("key");

            try
            {
                dico.Add(key, value);
            }
            catch (ArgumentException)
            {
                // Reached only when the key already exists; the indexer then overwrites the old
                // value.
                dico[key] = value;
            }
        }
    }
}
