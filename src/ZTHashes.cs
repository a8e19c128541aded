/*
 * Computes SHA-1 digests of a string's UTF-8 bytes or an int's four bytes, and renders either
 * digest as uppercase hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Evtelio
{

	public class ZTHashes
	{
		public static byte[] SHA1GetHash(string inputString)
		{
			return SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(inputString));
		}
		
		public static byte[] SHA1GetHash(int inputInt)
		{
			// BitConverter follows the machine's byte order, so one int can hash differently
			// across endianness.
			return SHA1.Create().ComputeHash(BitConverter.GetBytes(inputInt));
		}

		public static string SHA1GetHashString(string inputString)
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte b in SHA1GetHash(inputString))
			{
				// The 20-byte digest becomes 40 uppercase hex characters.
				sb.Append(b.ToString("X2"));
			}
			return sb.ToString();
		}

		public static string SHA1GetHashString(int inputInt)
		{
			StringBuilder sb = new StringBuilder();
			foreach (byte b in SHA1GetHash(inputInt))
			{
				sb.Append(b.ToString("X2"));
			}

			return sb.ToString();
		}
	}
}
