using System;
using System.Security.Cryptography;
using System.Text;

namespace cyvovel.Quazal
{
    /// <summary>
    /// Helpers of Quazal Rendez-Vous's Kerberos-style security protocol: the
    /// login key is the password MD5-hashed <c>base + pid % divisor</c>
    /// times, and every block between client and server is RC4-encrypted
    /// with it and followed by its HMAC-MD5.
    /// </summary>
    public static class Kerberos
    {
        /// <summary>
        /// Derives the login key from the password and the client's PID.
        /// </summary>
        public static byte[] DeriveKey(string password, uint pid, int iterationsBase, int iterationsDivisor)
        {
            byte[] key = Encoding.ASCII.GetBytes(password);
            // Example: base 65000, divisor 1024, PID 1234 gives 65000 + 210 = 65210 rounds. A
            // divisor of 0 throws DivideByZeroException.
            int iterations = iterationsBase + (int)(pid % (uint)iterationsDivisor);
            using (MD5 md5 = MD5.Create())
            {
                // After the first round the key is 16 bytes. With zero rounds it stays the
                // password's ASCII bytes, where non-ASCII characters become '?'.
                for (int i = 0; i < iterations; i++) key = md5.ComputeHash(key);
            }
            return key;
        }

        /// <summary>
        /// RC4-encrypts the data and appends its 16-byte HMAC-MD5.
        /// </summary>
        public static byte[] Encrypt(byte[] key, byte[] data)
        {
            // A new Rc4 per call, so each block starts from a fresh keystream.
            byte[] body = new Rc4(key).Process(data);
            byte[] mac;
            // The MAC covers the ciphertext and uses the same key as RC4.
            using (var hmac = new HMACMD5(key)) mac = hmac.ComputeHash(body);

            var result = new byte[body.Length + mac.Length];
            body.CopyTo(result, 0);
            mac.CopyTo(result, body.Length);
            return result;
        }

        /// <summary>
        /// Verifies the trailing HMAC-MD5 and RC4-decrypts the data in front of
        /// it. Returns null when the authentication fails.
        /// </summary>
        public static byte[] Decrypt(byte[] key, byte[] data)
        {
            if (data.Length < 16) return null;

            var body = new byte[data.Length - 16];
            Array.Copy(data, body, body.Length);

            byte[] mac;
            // The MAC is checked on the ciphertext before anything is decrypted.
            using (var hmac = new HMACMD5(key)) mac = hmac.ComputeHash(body);
            for (int i = 0; i < 16; i++)
            {
                if (mac[i] != data[body.Length + i]) return null;
            }
            return new Rc4(key).Process(body);
        }
    }
}
