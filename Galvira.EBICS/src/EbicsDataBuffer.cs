using System;
using System.IO;
using System.Text;
using System.Diagnostics;
using Galvira.Crypto;

namespace Galvira.EBICS
{
	/// <summary>
	/// Implements a dynamically sizable buffer for byte arrays.
	/// </summary>

	public class EbicsDataBuffer
	{
		private int m_nCapacity;
		private byte[] m_vbBytes;
		private int m_nOffset;
		private int m_nLength;
		private int m_nReserve = 512;

		/// <summary>
		/// Code page 1252 is the default text encoding for AppendString and ToString; setting the
		/// property to null restores it.
		/// </summary>
		private static Encoding g_aDefaultEncoding = Encoding.GetEncoding(1252);

		#region Properties

		public static Encoding DefaultEncoding {
			get { return g_aDefaultEncoding; }
			set { g_aDefaultEncoding = (value != null) ? value : Encoding.GetEncoding(1252); }
		}

		/// <summary>
		/// This returns the underlying array itself, not a copy; valid data starts at Offset, runs
		/// for Length bytes, and may be followed by spare capacity.
		/// </summary>
		public byte[] Bytes {
			get { return m_vbBytes; }
		}

		public byte this[int i]
		{
			get {
				if (i < 0 || i >= m_nLength) throw new ArgumentOutOfRangeException();
				return m_vbBytes[m_nOffset + i];
			}
			set {
				if (i < 0 || i >= m_nLength) throw new ArgumentOutOfRangeException();
				m_vbBytes[m_nOffset + i] = value;
			}
		}

		public int Offset {
			get { return m_nOffset; }
		}

		public int Length {
			get { return m_nLength; }
			set {
				if (value < 0) throw new ArgumentOutOfRangeException();
				// Growing Length exposes bytes past the old end, and they are zeroed so no stale
				// data shows; shrinking only moves the end marker.
				if (value > m_nLength) {
					_Ensure(value);
					for (int i = m_nLength ; i < value ; i++) {
						m_vbBytes[m_nOffset + i] = 0x00;
					}
				}
				m_nLength = value;
			}
		}

		public int Capacity {
			get { return m_nCapacity; }
			set {
				if (value < 0) throw new ArgumentOutOfRangeException();
				// Capacity can only grow this way, because a value below the current capacity does
				// nothing.
				_Ensure(value);
			}
		}

		public int Reserve {
			get { return m_nReserve; }
			set {
				if (value <= 0) throw new ArgumentOutOfRangeException();
				m_nReserve = value;
			}
		}

		#endregion
		#region Constructors

		public EbicsDataBuffer()
		{
			m_nCapacity = m_nReserve;
			m_vbBytes = new byte[m_nCapacity];
		}

		public EbicsDataBuffer(int nInitialCapacity)
		{
			if (nInitialCapacity < 0) throw new ArgumentOutOfRangeException();
			// With a capacity of 0 the array is empty, and the first append allocates through
			// _Realloc.
			m_nCapacity = nInitialCapacity;
			m_vbBytes = new byte[m_nCapacity];
		}

		public EbicsDataBuffer(byte[] vbBytes, int nOffset, int nLength)
		{
			if (vbBytes == null) throw new ArgumentNullException();
			if (nOffset < 0 || nLength < 0 || nOffset + nLength > vbBytes.Length) throw new ArgumentOutOfRangeException();
			// The caller's array is wrapped, not copied, so writes to either one show in the
			// other, and the first append that grows the buffer detaches them.
			m_vbBytes = vbBytes;
			m_nOffset = nOffset;
			m_nLength = nLength;
			// Capacity equals the wrapped length, so the first append reallocates even when the
			// array has spare room past nOffset+nLength.
			m_nCapacity = nLength;
		}

		public EbicsDataBuffer(byte[] vbBytes)
		{
			if (vbBytes == null) throw new ArgumentNullException();
			m_vbBytes = vbBytes;
			m_nOffset = 0;
			m_nLength = vbBytes.Length;
			m_nCapacity = m_nLength;
		}

		public EbicsDataBuffer(string sBase64)
		{
			if (sBase64 == null) throw new ArgumentNullException();
			m_vbBytes = Convert.FromBase64String(sBase64);
			m_nOffset = 0;
			m_nLength = m_vbBytes.Length;
			m_nCapacity = m_nLength;
		}

		#endregion
		#region Module functions

		/// <summary>
		/// Append one byte to the end of the buffer.
		/// </summary>
		/// <param name="b">Value of byte to append.</param>

		public void AppendByte(byte b)
		{
			_Ensure(m_nLength+1);
			m_vbBytes[m_nOffset+m_nLength++] = b;
		}

		/// <summary>
		/// Append a sequence of equal bytes to the end of the buffer.
		/// </summary>
		/// <param name="b">Value of byte to append.</param>
		/// <param name="nCount">Number of bytes to append.</param>

		public void AppendBytes(byte b, int nCount)
		{
			// nCount may be zero or negative, and either way nothing is appended.
			_Ensure(m_nLength+nCount);
			while (nCount-- > 0) {
				m_vbBytes[m_nOffset+m_nLength++] = b;
			}
		}

		/// <summary>
		/// Append a byte array to the end of the buffer.
		/// </summary>
		/// <param name="vbBytes">Source byte array.</param>
		/// <param name="nOffset">Index of element at which copying begins in array.</param>
		/// <param name="nLength">Number of bytes to copy.</param>

		public void AppendByteArray(byte[] vbBytes, int nOffset, int nLength)
		{
			if (vbBytes == null) throw new ArgumentNullException();
			if (nOffset < 0 || nLength < 0 || nOffset + nLength > vbBytes.Length) throw new ArgumentOutOfRangeException();
			_Ensure(m_nLength + nLength);
			Buffer.BlockCopy(vbBytes, nOffset, m_vbBytes, m_nOffset + m_nLength, nLength);
			m_nLength += nLength;
		}

		/// <summary>
		/// Append a byte array to the end of the buffer.
		/// </summary>
		/// <param name="vbBytes">Source byte array.</param>

		public void AppendByteArray(byte[] vbBytes)
		{
			AppendByteArray(vbBytes, 0, vbBytes.Length);
		}

		/// <summary>
		/// Append EbicsDataBuffer to the end of the buffer.
		/// </summary>
		/// <param name="aByteBuffer">Source byte buffer.</param>

		public void AppendDataBuffer(EbicsDataBuffer aByteBuffer)
		{
			if (aByteBuffer == null) throw new ArgumentNullException();
			_Ensure(m_nLength + aByteBuffer.m_nLength);
			Buffer.BlockCopy(aByteBuffer.m_vbBytes, aByteBuffer.m_nOffset, m_vbBytes, m_nOffset + m_nLength, aByteBuffer.m_nLength);
			m_nLength += aByteBuffer.m_nLength;
		}

		public void AppendString(string s)
		{
			if (s == null) throw new ArgumentNullException();

			byte[] vbBytes = g_aDefaultEncoding.GetBytes(s);
			AppendByteArray(vbBytes);
		}

		public void AppendInteger(int i, int nLength)
		{
			if (nLength < 0) throw new ArgumentOutOfRangeException();
			_Ensure(m_nLength + nLength);
			for (; nLength > 0 ; nLength--) {
				// The value is written little-endian, one byte per position. For example
				// AppendInteger(0x0102, 3) appends 02 01 00, and the high bytes beyond nLength are
				// dropped.
				m_vbBytes[m_nOffset + m_nLength++] = (byte) (i & 0xFF);
				i >>= 8;
			}
		}

		public int AppendByteStream(Stream aStream, int nLength)
		{
			if (aStream == null) throw new ArgumentNullException();
			// Int32.MaxValue is rejected, so m_nLength+nLength is less likely to overflow in
			// _Ensure.
			if (nLength < 0 || nLength == Int32.MaxValue) throw new ArgumentOutOfRangeException();
			int nBytesToRead;
			int nBytesRead;

			// A positive nLength reads up to that many bytes and stops early at end of stream,
			// while zero reads the whole stream in 200000-byte chunks. Either way the count
			// actually read is returned.
			if (nLength > 0) {
				_Ensure(m_nLength + nLength);
				nBytesToRead = nLength;
				while (nBytesToRead > 0) {
					nBytesRead = aStream.Read(m_vbBytes, m_nOffset + m_nLength, nBytesToRead);
					if (nBytesRead == 0) break;
					m_nLength += nBytesRead;
					nBytesToRead -= nBytesRead;
				}
				return nLength - nBytesToRead;
			}
			else {
				byte[] vbBuffer = new byte[200000];
				int nBufferLength = vbBuffer.Length;
				int nReadLength = 0;
				while (true) {
					nBytesRead = aStream.Read(vbBuffer, 0, nBufferLength);
					if (nBytesRead == 0) break;
					AppendByteArray(vbBuffer, 0, nBytesRead);
					nReadLength += nBytesRead;
				}
				return nReadLength;
			}
		}

		/// <summary>
		/// Open a new MemoryStream to read from the buffer.
		/// </summary>
		/// <returns>Read-only MemoryStream</returns>

		public Stream OpenRead()
		{
			// The stream reads the live array without copying it, so later writes to the buffer
			// can show through the stream.
			return new MemoryStream(m_vbBytes, m_nOffset, m_nLength, false);
		}

		/// <summary>
		/// Compute the message digest of the buffer.
		/// </summary>
		/// <param name="aDigest">Hash function.</param>
		/// <returns>New buffer object with hash value.</returns>

		internal EbicsDataBuffer ComputeDigest(CryDigest aDigest)
		{
			aDigest.Initialize();
			// The digest object is reinitialised first, so one instance can be reused for several
			// buffers.
			aDigest.HashCore(m_vbBytes, m_nOffset, m_nLength);
			return new EbicsDataBuffer(aDigest.HashFinal());
		}

		/// <summary>
		/// Copy the buffer contents to a frozen byte array.
		/// </summary>

		public byte[] ToArray()
		{
			byte[] vbBytes = new byte[m_nLength];
			if (m_nLength > 0) Buffer.BlockCopy(m_vbBytes, m_nOffset, vbBytes, 0, m_nLength);
			return vbBytes;
		}

		/// <summary>
		/// Return the content of the buffer as a base64 string.
		/// </summary>

		public string ToBase64()
		{
			// This encodes only the logical range, not the spare capacity.
			return Convert.ToBase64String(m_vbBytes, m_nOffset, m_nLength);
		}

		/// <summary>
		/// Return a hex representation of the buffer contents.
		/// </summary>

		public string ToHex()
		{
			return CryUtil.HexFromByteArray(m_vbBytes, m_nOffset, m_nLength);
		}

		/// <summary>
		/// Return a textual representation of the buffer contents.
		/// </summary>

		public override string ToString()
		{
			return ToString(g_aDefaultEncoding);
		}

		public string ToString(Encoding aEncoding)
		{
			return aEncoding.GetString(m_vbBytes, m_nOffset, m_nLength);
		}

		/// <summary>
		/// Clone this object with a copy of its byte array.
		/// </summary>

		public EbicsDataBuffer Clone()
		{
			return new EbicsDataBuffer(ToArray());
		}

		/// <summary>
		/// Check if this buffer is equal to the byte buffer.
		/// </summary>

		public bool Compare(byte[] vbBytes, int nOffset, int nLength)
		{
			if (vbBytes == null) throw new ArgumentNullException();
			// Only the length is checked up front; if nOffset+nLength goes past vbBytes, the array
			// access throws.
			if (m_nLength != nLength) return false;

			for (int i = 0 ; i < nLength ; i++) {
				if (m_vbBytes[m_nOffset + i] != vbBytes[nOffset + i]) {
					return false;
				}
			}

			return true;
		}

		public bool Compare(EbicsDataBuffer aBuffer)
		{
			return Compare(aBuffer.Bytes, aBuffer.Offset, aBuffer.Length);
		}

		/// <summary>
		/// Simple checksum algorithm, used in EBICS transport encryption.
		/// </summary>

		public int ComputeAdler32()
		{
			// This is Adler-32 over the logical bytes, with modulus 65521, the largest prime below
			// 2^16. An empty buffer gives 1.
			uint a1 = 1, a2 = 0;

			int nMax = m_nOffset + m_nLength;
			for (int i = m_nOffset ; i < nMax ; i++) {
				a1 = (a1 + m_vbBytes[i]) % 65521;
				a2 = (a2 + a1) % 65521;
			}

			// The unsigned result is cast to int, so checksums whose high bit is set come out
			// negative.
			return (int) ((a2 << 16) + a1);
		}

		#endregion
		#region Internal functions

		/// <summary>
		/// Ensure the specified space is available within the buffer's byte array, possibly
		/// reallocating it in the process.
		/// </summary>

		private void _Ensure(int nCapacity)
		{
			if (nCapacity > m_nCapacity) {
				_Realloc(nCapacity);
			}
		}

		/// <summary>
		/// Reallocate the byte array of the buffer, ensuring that it has at least the specified
		/// length; allocate some extra just to be safe.
		/// </summary>
		/// <param name="nCapacity">requested new capacity</param>

		private void _Realloc(int nCapacity)
		{
			int nNewCapacity;
			// Near the top of the range the new size is capped at Int32.MaxValue instead of
			// overflowing nCapacity+m_nReserve.
			if (nCapacity >= Int32.MaxValue - m_nReserve) {	// beware of overflow
				nNewCapacity = Int32.MaxValue;
			}
			else {
				// Each growth adds Reserve bytes (512 by default) of headroom past the request.
				// For example, a request for 1000 allocates 1512.
				nNewCapacity = nCapacity + m_nReserve;
			}

			byte[] vbNewBytes = new byte[nNewCapacity];
			if (m_nLength > 0) Buffer.BlockCopy(m_vbBytes, m_nOffset, vbNewBytes, 0, m_nLength);

			m_nCapacity = nNewCapacity;
			m_vbBytes = vbNewBytes;
			// Live bytes are compacted to the start of the new array, so any earlier offset is
			// dropped.
			m_nOffset = 0;
		}

		#endregion
	}
}
