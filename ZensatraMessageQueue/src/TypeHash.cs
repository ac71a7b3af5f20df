/*
 * Turns a name, optionally paired with a CLR type's short name, into a 64-bit identifier. It
 * hashes the UTF-8 text "name#type" to an 8-byte BLAKE2b digest and reads that digest
 * little-endian. The value can be round-tripped through FromUInt64 and ToUInt64 and compared for
 * equality. It can be ordered only through CompareTo, because the relational operators throw
 * NotSupportedException.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using Blake2Fast;

namespace Zensatra.MessageQueue
{
    public struct TypeHash : IEquatable<TypeHash>, IComparable<TypeHash>
    {
        UInt64 value;

        /// <summary>
        /// The name-only constructor hashes "name#" with an empty type, so TypeHash("A") differs
        /// from TypeHash("A", typeof(X)).
        /// </summary>
        static UInt64 MakeHash(string name, string type)
        {
            var typeName = $"{name}#{type}";
            var b = Encoding.UTF8.GetBytes(typeName);
            var h = Blake2b.ComputeHash(8, b);
            return BinaryPrimitives.ReadUInt64LittleEndian(h);
        }
        
        public TypeHash(string name)
        {
            value = MakeHash(name, string.Empty);
        }

        public TypeHash(string name, Type contentType)
        {
            // Only Type.Name is used, so same-named types in different namespaces give the same
            // hash.
            value = MakeHash(name, contentType.Name);
        }
        
        public static TypeHash FromUInt64(UInt64 value) => new TypeHash {
            value = value
        };
        public UInt64 ToUInt64() => value;

        public override string ToString() => $"Typehash:{ToUInt64()}";

        // operators
        public bool Equals(TypeHash other) => value.Equals(other.value);
        public int CompareTo(TypeHash other) => value.CompareTo(other.value);
        public static bool operator==(TypeHash a, TypeHash b) => a.Equals(b);
        public static bool operator!=(TypeHash a, TypeHash b) => !a.Equals(b);
        public override bool Equals(object obj) => Equals((TypeHash)obj);
        /// <summary>
        /// Uses the low 32 bits of the value.
        /// </summary>
        public override int GetHashCode() => (int)value;

        public static bool operator<(TypeHash a, TypeHash b) => throw new NotSupportedException();
        public static bool operator<=(TypeHash a, TypeHash b) => throw new NotSupportedException();
        public static bool operator>(TypeHash a, TypeHash b) => throw new NotSupportedException();
        public static bool operator>=(TypeHash a, TypeHash b) => throw new NotSupportedException();
    }
}
