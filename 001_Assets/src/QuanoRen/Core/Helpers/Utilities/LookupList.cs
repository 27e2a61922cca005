using System;
using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace QuanoRen.Core.Helpers.Utilities
{
    // A list kept in the order items were added that also finds them by key; a key set again replaces its item.
    // Saved as its keys and values, so that it survives JSON.
    [Serializable]
    [JsonObject(MemberSerialization.Fields)]
    public class LookupList<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        [SerializeField] private List<TKey> _keys = new List<TKey>();
        [SerializeField] private List<TValue> _values = new List<TValue>();

        public int Count => _keys.Count;

        public TValue this[TKey key]
        {
            get => TryGetValue(key, out var value) ? value : throw new KeyNotFoundException(key?.ToString());
            set
            {
                var i = _keys.IndexOf(key);
                if (i >= 0)
                {
                    _values[i] = value;
                }
                else
                {
                    _keys.Add(key);
                    _values.Add(value);
                }
            }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            var i = key == null ? -1 : _keys.IndexOf(key);
            value = i >= 0 ? _values[i] : default;
            return i >= 0;
        }

        public void Clear()
        {
            _keys.Clear();
            _values.Clear();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            for (var i = 0; i < _keys.Count; i++)
            {
                yield return new KeyValuePair<TKey, TValue>(_keys[i], _values[i]);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
