using DarkRift.Server;
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace OverShootGeneralPlugin.Utils
{
    /// <summary>
    /// AES encryption with a key kept per client: what EncryptData gives for a client, DencryptData
    /// of the same client turns back into the same bytes. The random IV leads the encrypted bytes.
    /// </summary>
    public static class CryptographicUtils
    {
        private static ConditionalWeakTable<IClient, byte[]> keys = new ConditionalWeakTable<IClient, byte[]>();

        private static Aes CreateAes(IClient client)
        {
            Aes aes = Aes.Create();
            aes.Key = keys.GetValue(client, c => RandomNumberGenerator.GetBytes(32));
            return aes;
        }

        public static byte[] EncryptData(this IClient client, byte[] data)
        {
            using (Aes aes = CreateAes(client))
            {
                byte[] iv = RandomNumberGenerator.GetBytes(aes.BlockSize / 8);
                byte[] encrypted = aes.EncryptCbc(data, iv);
                byte[] result = new byte[iv.Length + encrypted.Length];
                Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
                Buffer.BlockCopy(encrypted, 0, result, iv.Length, encrypted.Length);
                return result;
            }
        }

        public static byte[] DencryptData(this IClient client, byte[] data)
        {
            using (Aes aes = CreateAes(client))
            {
                int ivLength = aes.BlockSize / 8;
                return aes.DecryptCbc(new ReadOnlySpan<byte>(data, ivLength, data.Length - ivLength), new ReadOnlySpan<byte>(data, 0, ivLength));
            }
        }
    }
}
