using System.Security.Cryptography;
using System.Text;

namespace Renmera.Common
{
    public static class Encryption
    {
        /// <summary>
        /// The MD5 of the text's UTF-8 bytes, as upper-case hex.
        /// </summary>
        public static string CalculateMD5Hash(string input)
        {
            byte[] hash = MD5.HashData(Encoding.UTF8.GetBytes(input ?? ""));
            StringBuilder sb = new StringBuilder(hash.Length * 2);
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Rotates each printable character other than the space by half of the printable range,
        /// so the text stays printable and a second call gives back the first text.
        /// </summary>
        public static string ToggleCrypt(string text)
        {
            StringBuilder sb = new StringBuilder(text ?? "");
            for (int i = 0; i < sb.Length; i++)
            {
                if (sb[i] >= '!' && sb[i] <= '~')
                {
                    sb[i] = (char)('!' + (sb[i] - '!' + 47) % 94);
                }
            }
            return sb.ToString();
        }
    }
}
