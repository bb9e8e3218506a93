// Stand-in for Photon Fusion's network value types: players, object ids, bools, fixed-size strings, networked arrays and dictionaries, input, and the weaver's element reader/writer support.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Fusion
{
    public interface INetworkStruct { }
    public interface INetworkInput : INetworkStruct { }

    /// <summary>A player of the session; the default value is "no player".</summary>
    [Serializable]
    public partial struct PlayerRef : IEquatable<PlayerRef>
    {
        [SerializeField] int raw; // 0: none, else PlayerId + 1

        internal PlayerRef(int playerId) { raw = playerId + 1; }
        public static PlayerRef None => default;
        public int PlayerId => raw - 1;
        public bool IsNone => raw == 0;

        public bool Equals(PlayerRef other) => raw == other.raw;
        public override bool Equals(object obj) => obj is PlayerRef p && Equals(p);
        public override int GetHashCode() => raw;
        public static bool operator ==(PlayerRef a, PlayerRef b) => a.raw == b.raw;
        public static bool operator !=(PlayerRef a, PlayerRef b) => a.raw != b.raw;
        public override string ToString() => raw == 0 ? "[Player:None]" : $"[Player:{PlayerId}]";
    }

    /// <summary>Id of a network object within its runner; 0 is no object.</summary>
    [Serializable]
    public struct NetworkId : IEquatable<NetworkId>
    {
        public uint Raw;
        public bool IsValid => Raw != 0;
        public bool Equals(NetworkId other) => Raw == other.Raw;
        public override bool Equals(object obj) => obj is NetworkId n && Equals(n);
        public override int GetHashCode() => (int)Raw;
        public static bool operator ==(NetworkId a, NetworkId b) => a.Raw == b.Raw;
        public static bool operator !=(NetworkId a, NetworkId b) => a.Raw != b.Raw;
        public override string ToString() => $"[Id:{Raw}]";
    }

    /// <summary>A bool that takes one 4-byte word.</summary>
    [Serializable]
    public struct NetworkBool : IEquatable<NetworkBool>
    {
        [SerializeField] int value;
        public NetworkBool(bool v) { value = v ? 1 : 0; }
        public static implicit operator bool(NetworkBool b) => b.value != 0;
        public static implicit operator NetworkBool(bool b) => new NetworkBool(b);
        public bool Equals(NetworkBool other) => (value != 0) == (other.value != 0);
        public override bool Equals(object obj) => obj is NetworkBool b && Equals(b);
        public override int GetHashCode() => value != 0 ? 1 : 0;
        public override string ToString() => (value != 0).ToString();
    }

    /// <summary>Fixed storage of a networked string: one word per character.</summary>
    public interface IFixedStorage { }
    public unsafe struct _32 : IFixedStorage { fixed uint data[32]; }
    public unsafe struct _64 : IFixedStorage { fixed uint data[64]; }
    public unsafe struct _128 : IFixedStorage { fixed uint data[128]; }
    public unsafe struct _512 : IFixedStorage { fixed uint data[512]; }

    /// <summary>A string of at most as many characters as its storage holds (longer text is cut), plus a length word.</summary>
    [Serializable]
    public unsafe struct NetworkString<TSize> : IEquatable<NetworkString<TSize>> where TSize : unmanaged, IFixedStorage
    {
        int length;
        TSize data;

        public int Capacity => sizeof(TSize) / 4;
        public int Length => length;

        public string Value
        {
            get
            {
                var sb = new StringBuilder(length);
                fixed (TSize* p = &data)
                    for (int i = 0; i < length; i++) sb.Append((char)((uint*)p)[i]);
                return sb.ToString();
            }
            set
            {
                value = value ?? "";
                length = Math.Min(value.Length, Capacity);
                fixed (TSize* p = &data)
                    for (int i = 0; i < Capacity; i++) ((uint*)p)[i] = i < length ? value[i] : 0u;
            }
        }

        public static implicit operator NetworkString<TSize>(string s) { var n = new NetworkString<TSize>(); n.Value = s; return n; }
        public static implicit operator string(NetworkString<TSize> s) => s.Value;
        public bool Equals(NetworkString<TSize> other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkString<TSize> s && Equals(s);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value;
    }

    /// <summary>Networked collections take a copy of their contents so the runner can see changes between ticks.</summary>
    internal interface INetworkCollection
    {
        object Snapshot();
        bool SameAs(object snapshot);
    }

    /// <summary>A fixed-length networked array ([Networked, Capacity(n)]); the runner gives it its storage at spawn.</summary>
    public struct NetworkArray<T> : IEnumerable<T>, INetworkCollection
    {
        readonly T[] items;
        internal NetworkArray(int capacity) { items = new T[capacity]; }

        public int Length => items?.Length ?? 0;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public T Get(int index) => items[index];
        public T Set(int index, T value) => items[index] = value;
        public T[] ToArray() => (T[])items.Clone();
        public void Clear() { if (items != null) Array.Clear(items, 0, items.Length); }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(items ?? Array.Empty<T>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        object INetworkCollection.Snapshot() => items?.Clone();
        bool INetworkCollection.SameAs(object snapshot) => items == null || ((T[])snapshot).SequenceEqual(items);
    }

    /// <summary>A networked dictionary of at most Capacity entries ([Networked, Capacity(n)]).</summary>
    public struct NetworkDictionary<K, V> : IEnumerable<KeyValuePair<K, V>>, INetworkCollection
    {
        readonly Dictionary<K, V> entries;
        readonly int capacity;
        internal NetworkDictionary(int capacity) { entries = new Dictionary<K, V>(); this.capacity = capacity; }

        public int Count => entries.Count;
        public int Capacity => capacity;

        /// <summary>Adds a new key; false when the key exists or the dictionary is full.</summary>
        public bool Add(K key, V value)
        {
            if (entries.ContainsKey(key) || entries.Count >= capacity) return false;
            entries.Add(key, value);
            return true;
        }
        /// <summary>Sets the value of a key (adding it if there is room).</summary>
        public V Set(K key, V value)
        {
            if (!entries.ContainsKey(key) && entries.Count >= capacity) throw new InvalidOperationException("NetworkDictionary is full");
            return entries[key] = value;
        }
        public V Get(K key) => entries[key];
        public bool TryGet(K key, out V value) => entries.TryGetValue(key, out value);
        public bool ContainsKey(K key) => entries.ContainsKey(key);
        public bool Remove(K key) => entries.Remove(key);
        public void Clear() => entries.Clear();

        public IEnumerator<KeyValuePair<K, V>> GetEnumerator() => entries.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        object INetworkCollection.Snapshot() => entries.ToList();
        bool INetworkCollection.SameAs(object snapshot)
        {
            var old = (List<KeyValuePair<K, V>>)snapshot;
            var now = entries;
            return old.Count == now.Count && old.All(kv => now.TryGetValue(kv.Key, out var v) && EqualityComparer<V>.Default.Equals(v, kv.Value));
        }
    }

    /// <summary>The input a peer provides for a tick (set from INetworkRunnerCallbacks.OnInput).</summary>
    public class NetworkInput
    {
        internal object data;
        public void Set<T>(T input) where T : struct, INetworkInput => data = input;
        public bool TryGet<T>(out T input) where T : struct, INetworkInput
        {
            if (data is T t) { input = t; return true; }
            input = default;
            return false;
        }
    }
}

namespace Fusion.CodeGen
{
    /// <summary>Reads and writes elements of a networked collection in raw network words (what the weaver generates).</summary>
    public unsafe interface IElementReaderWriter<T>
    {
        T Read(byte* data, int index);
        void Write(byte* data, int index, T val);
        int GetElementWordCount();
    }
}

namespace Fusion
{
    /// <summary>Helpers the weaver-generated readers call: floats are stored as whole numbers of thousandths.</summary>
    public static unsafe class ReadWriteUtilsForWeaver
    {
        public static void WriteFloat(int* data, float multiplier, float value) => *data = (int)Math.Round(value * multiplier);
        static float ReadFloat(int* data, float multiplier) => *data * multiplier;

        public static Vector2 ReadVector2(int* data, float multiplier) => new Vector2(ReadFloat(data, multiplier), ReadFloat(data + 1, multiplier));
        public static void WriteVector2(int* data, float multiplier, Vector2 v) { WriteFloat(data, multiplier, v.x); WriteFloat(data + 1, multiplier, v.y); }

        public static Vector3 ReadVector3(int* data, float multiplier) =>
            new Vector3(ReadFloat(data, multiplier), ReadFloat(data + 1, multiplier), ReadFloat(data + 2, multiplier));
        public static void WriteVector3(int* data, float multiplier, Vector3 v)
        {
            WriteFloat(data, multiplier, v.x); WriteFloat(data + 1, multiplier, v.y); WriteFloat(data + 2, multiplier, v.z);
        }

        public static Quaternion ReadQuaternion(int* data, float multiplier) =>
            new Quaternion(ReadFloat(data, multiplier), ReadFloat(data + 1, multiplier), ReadFloat(data + 2, multiplier), ReadFloat(data + 3, multiplier));
        public static void WriteQuaternion(int* data, float multiplier, Quaternion q)
        {
            WriteFloat(data, multiplier, q.x); WriteFloat(data + 1, multiplier, q.y); WriteFloat(data + 2, multiplier, q.z); WriteFloat(data + 3, multiplier, q.w);
        }
    }
}
