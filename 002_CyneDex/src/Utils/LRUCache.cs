using System;
using System.Collections.Generic;
using CyneDex.Api;

namespace CyneDex.Utils
{
    /// <summary>
    /// Least Recently Used (LRU) cache.
    /// </summary>
    internal class LRUCache<K, V>
    {
        /// <summary>
        /// _dictionary holds the values; _cacheList orders keys with the most recently used first
        /// and the eviction candidate last.
        /// </summary>
        private readonly int _capacity;
        private readonly Dictionary<K, V> _dictionary;
        private readonly LinkedList<K> _cacheList;

        public LRUCache(int capacity)
        {
            if (capacity <= 0)
            {
                throw new ArgumentException("Invalid argument for capacity");
            }

            _capacity = capacity;
            _dictionary = new Dictionary<K, V>();
            _cacheList = new LinkedList<K>();
        }

        /// <returns> the capacity of this LRU cache </returns>
        public int GetCapacity()
        {
            return _capacity;
        }

        /// <returns> the current size of the LRUCache </returns>
        public int GetSize()
        {
            return _dictionary.Count;
        }

        /// <summary>
        /// Retrieves the value of the key if the key exists in the cache,
        /// otherwise returns default.
        /// </summary>
        /// <param name="key"> key for value look-up </param>
        /// <returns> value for key if it exists, otherwise default(V) </returns>
        public V Get(K key)
        {
            Validation.RequireNonNull(key, "parameter key cannot be null");

            if (!_dictionary.ContainsKey(key))
            {
                return default;
            }

            // LinkedList.Remove by value is a linear search, so Get and Put are O(n) in the cache
            // size.
            _cacheList.Remove(key);
            _cacheList.AddFirst(key);
            return _dictionary[key];
        }

        /// <summary>
        /// Put a key-value pair into the cache.
        /// </summary>
        public void Put(K key, V value)
        {
            Validation.RequireNonNull(key, "parameter key cannot be null");
            Validation.RequireNonNull(value, "parameter value cannot be null");

            if (_dictionary.ContainsKey(key))
            {
                _dictionary[key] = value;
                _cacheList.Remove(key);
                _cacheList.AddFirst(key);
                return;
            }

            // At capacity, the least recently used key is evicted before the new key is added.
            if (_dictionary.Count >= _capacity)
            {
                _dictionary.Remove(_cacheList.Last.Value);
                _cacheList.RemoveLast();
            }

            _dictionary.Add(key, value);
            _cacheList.AddFirst(key);
        }
    }
}
