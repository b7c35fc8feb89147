/*
 * Makes short random ids of letters and digits, safe in a URL without escaping.
 */
using System.Security.Cryptography;
using System.Text;

namespace LiveView.Infrastructure.IdGeneration
{
    public class ShortIdGenerator : IIdGenerator
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private const int Length = 8;

        /// <summary>
        /// Bytes of 248 and above are skipped, so that every character is equally likely.
        /// </summary>
        public string GenerateId()
        {
            var id = new StringBuilder(Length);
            var buffer = new byte[Length * 2];
            using (var random = new RNGCryptoServiceProvider())
            {
                while (id.Length < Length)
                {
                    random.GetBytes(buffer);
                    foreach (var b in buffer)
                    {
                        if (b < 248 && id.Length < Length)
                            id.Append(Alphabet[b % Alphabet.Length]);
                    }
                }
            }
            return id.ToString();
        }
    }
}
