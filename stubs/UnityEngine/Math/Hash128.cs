// Stand-in for UnityEngine.Hash128 (a 128-bit hash value; Compute hashes the string's UTF-16 code units).
using System;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    public struct Hash128 : IEquatable<Hash128>
    {
        private readonly ulong m_U64_0;
        private readonly ulong m_U64_1;

        public Hash128(ulong u64_0, ulong u64_1)
        {
            m_U64_0 = u64_0;
            m_U64_1 = u64_1;
        }

        public static Hash128 Compute(string data)
        {
            // Compute gives MD5-based values, unlike Unity's own Hash128.Compute, so these hashes
            // will not match ones the engine produces for the same string.
            byte[] digest = MD5.HashData(Encoding.Unicode.GetBytes(data ?? string.Empty));
            return new Hash128(BitConverter.ToUInt64(digest, 0), BitConverter.ToUInt64(digest, 8));
        }

        public bool Equals(Hash128 other) => m_U64_0 == other.m_U64_0 && m_U64_1 == other.m_U64_1;
        public override bool Equals(object obj) => obj is Hash128 h && Equals(h);
        public override int GetHashCode() => m_U64_0.GetHashCode() ^ m_U64_1.GetHashCode();
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);

        /// <summary>32 lowercase hex digits.</summary>
        public override string ToString() => m_U64_0.ToString("x16") + m_U64_1.ToString("x16");
    }
}
