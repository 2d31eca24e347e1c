using System;

namespace Galvira.Crypto
{
	public class CryUtil
	{
		/// <summary>
		/// Uppercase hex digits of the given bytes, without separators.
		/// </summary>
		public static string HexFromByteArray(byte[] vbBytes, int nOffset, int nLength)
		{
			return BitConverter.ToString(vbBytes, nOffset, nLength).Replace("-", "");
		}
	}
}
