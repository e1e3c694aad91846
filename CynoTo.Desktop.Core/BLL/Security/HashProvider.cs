/*
 * Hashes a password with SHA-256 and returns 64 lowercase hex characters, or an empty string for
 * null or whitespace input.
 */
using System.Security.Cryptography;
using System.Text;

namespace CynoTo.Desktop.BLL.Security
{
	public class HashProvider
	{
		public string HashPassword(string password)
		{
			if (string.IsNullOrWhiteSpace(password))
				return string.Empty;
			using (var sha256 = new SHA256Managed())
			{
				var passwordCharArray = password.ToCharArray();
				var passwordByteArray = new byte[passwordCharArray.Length];
				for (var i = 0; i < passwordCharArray.Length; i++)
				{
					// Keeps only the low 8 bits of each UTF-16 char, so é (U+00E9) becomes 0xE9.
					// Changing this encoding changes every stored hash.
					passwordByteArray[i] = (byte) passwordCharArray[i];
				}
				var hash = sha256.ComputeHash(passwordByteArray);
				var sb = new StringBuilder();

				foreach (var b in hash)
				{
					sb.Append(b.ToString("x2"));
				}
				return sb.ToString();
			}
		}
	}
}
