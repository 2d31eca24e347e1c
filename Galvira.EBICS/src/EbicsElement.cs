using System;
using System.IO;
using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// Base type for EBICS XML elements. An object of this type can be linked into an XmlDocument.
	/// </summary>

	public abstract class EbicsElement
	{
		/// <summary>
		/// Construct EbicsElement from XML element.
		/// </summary>

		public abstract void ParseXml(XmlElement xmlElement, EbicsVersion nVersion);

		/// <summary>
		/// Build XML representation of EbicsElement.
		/// </summary>

		public abstract XmlElement BuildXml(XmlDocument xmlDocument, EbicsVersion nVersion);

		/// <summary>
		/// Load an EbicsElement from a Stream (e.g. an XML file or memory).
		/// </summary>

		public void Load(Stream aStream, EbicsVersion nVersion)
		{
			if (aStream == null) throw new ArgumentNullException();
			if (!aStream.CanRead) throw new ArgumentException();

			XmlDocument xmlDocument = EbicsUtil.StreamToXml(aStream);
			ParseXml(xmlDocument.DocumentElement, nVersion);
		}

		/// <summary>
		/// Load an EbicsElement from an XML file
		/// </summary>

		public void Load(string sFileName, EbicsVersion nVersion)
		{
			if (sFileName == null) throw new ArgumentNullException();

			using (Stream aStream = File.OpenRead(sFileName)) {
				Load(aStream, nVersion);
			}
		}

		/// <summary>
		/// Save EbicsElement to Stream.
		/// </summary>

		public void Save(Stream aStream, EbicsVersion nVersion)
		{
			if (aStream == null) throw new ArgumentNullException();
			if (!aStream.CanWrite) throw new ArgumentException();

			XmlDocument xmlDocument = new XmlDocument();
			XmlElement xmlElement = BuildXml(xmlDocument, nVersion);
			// The built element becomes the document root; BuildXml must not have attached it
			// elsewhere.
			xmlDocument.AppendChild(xmlElement);
			EbicsUtil.XmlToStream(xmlDocument, aStream);
		}

		/// <summary>
		/// Save EbicsElement to XML file.
		/// </summary>

		public void Save(string sFileName, EbicsVersion nVersion)
		{
			if (sFileName == null) throw new ArgumentNullException();
			using (FileStream aStream = File.Create(sFileName)) {
				Save(aStream, nVersion);
				// This explicit Close is redundant with the using block, but calling it twice does
				// no harm.
				aStream.Close();
			}
		}

		/// <summary>
		/// Load an EbicsElement from an EBDT byte buffer.
		/// </summary>

		public void FromBuffer(EbicsDataBuffer aBuffer, EbicsVersion nVersion)
		{
			using (Stream aStream = aBuffer.OpenRead()) {
				Load(aStream, nVersion);
				aStream.Close();
			}
		}

		/// <summary>
		/// Write EbicsElement to an EBDT byte buffer.
		/// </summary>

		public EbicsDataBuffer ToBuffer(EbicsVersion nVersion)
		{
			// Disposing the stream is not required for GetBuffer, and the returned buffer shares
			// the stream's array.
			MemoryStream aStream = new MemoryStream();
			// Don't dispose of the MemoryStream.

			Save(aStream, nVersion);
			aStream.Flush();
			// GetBuffer returns the internal array without copying it, and it may be longer than
			// the data, so Length sets how much is valid.
			byte[] vbBuffer = aStream.GetBuffer();
			int nLength = (int) aStream.Length;
			return new EbicsDataBuffer(vbBuffer, 0, nLength);
		}
	}
}
