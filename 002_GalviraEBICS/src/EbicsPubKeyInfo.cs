using System;
using System.Xml;

namespace Galvira.EBICS
{
	public class EbicsPubKeyInfo : EbicsElement
	{
		public EbicsSecurityCode Version {
			get { throw new NotImplementedException("Keys and security media"); }
		}

		public override XmlElement BuildXml(XmlDocument xmlDocument, EbicsVersion nVersion)
		{
			throw new NotImplementedException("Keys and security media");
		}

		public override void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			throw new NotImplementedException("Keys and security media");
		}
	}
}
