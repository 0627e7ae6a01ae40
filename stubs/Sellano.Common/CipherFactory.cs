// Stands in for the maker's Sellano.Common library (its cipher); BCL only, the StandIns program links this file.
using System;
using System.Text;

namespace Sellano.Common
{
    public interface ICipher
    {
        string Encrypt(string text);
        string Decrypt(string text);
    }

    public static class CipherFactory
    {
        public static ICipher Create(string name, string key)
        {
            if (name == "SimpleCipher") return new SimpleCipher(key);
            throw new ArgumentException("Unknown cipher: " + name, "name");
        }

        // UTF-8 bytes XOR the key's UTF-8 bytes (repeating), as Base64 text.
        private sealed class SimpleCipher : ICipher
        {
            private readonly byte[] _key;

            public SimpleCipher(string key)
            {
                _key = Encoding.UTF8.GetBytes(key ?? "");
            }

            public string Encrypt(string text)
            {
                return text == null ? null : Convert.ToBase64String(Xor(Encoding.UTF8.GetBytes(text)));
            }

            public string Decrypt(string text)
            {
                return text == null ? null : Encoding.UTF8.GetString(Xor(Convert.FromBase64String(text)));
            }

            private byte[] Xor(byte[] data)
            {
                if (_key.Length == 0) return data;
                for (int i = 0; i < data.Length; i++) data[i] ^= _key[i % _key.Length];
                return data;
            }
        }
    }
}
