/*
 * Maps each byte from the cryptographic random generator to one key character, using KeyLetters
 * followed by KeyNumbers as the alphabet.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace galnoVio
{
    class KeyGenerator
    {
        public string KeyLetters { get; set; }
        public string KeyNumbers { get; set; }
        public int KeyChars { get; set; }

        // A random string of KeyChars characters drawn from KeyLetters and KeyNumbers.
        public string GeneratenNumeric()
        {
            string source = KeyLetters + KeyNumbers;
            byte[] random = new byte[KeyChars];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(random);
            }
            StringBuilder key = new StringBuilder();
            foreach (byte b in random)
            {
                // With a 36-character source, byte 200 picks index 200 % 36 = 20; an empty source
                // makes the % throw DivideByZeroException.
                key.Append(source[b % source.Length]);
            }
            return key.ToString();
        }
    }
}
