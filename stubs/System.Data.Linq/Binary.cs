// Stand-in for System.Data.Linq.dll 4.0.0.0 of .NET Framework: only System.Data.Linq.Binary,
// which Microsoft.AspNet.OData 7.8.1 maps to Edm.Binary.
using System;
using System.Linq;

namespace System.Data.Linq
{
    [Serializable]
    public sealed class Binary : IEquatable<Binary>
    {
        private readonly byte[] _bytes;

        public Binary(byte[] value)
        {
            _bytes = value == null ? new byte[0] : (byte[])value.Clone();
        }

        public int Length => _bytes.Length;

        public byte[] ToArray() => (byte[])_bytes.Clone();

        public static implicit operator Binary(byte[] value) => new Binary(value);

        public bool Equals(Binary other) => other is not null && _bytes.SequenceEqual(other._bytes);
        public override bool Equals(object obj) => Equals(obj as Binary);
        public override int GetHashCode()
        {
            int h = 0;
            foreach (byte b in _bytes) h = unchecked(h * 31 + b);
            return h;
        }
        public static bool operator ==(Binary a, Binary b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(Binary a, Binary b) => !(a == b);
        public override string ToString() => "\"" + Convert.ToBase64String(_bytes) + "\"";
    }
}
