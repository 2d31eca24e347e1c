/*
 * Holds one signer's partner ID, user ID, name, timestamp and authorisation level under an element
 * tag set at construction, and converts them to and from XML. The values are read-only to callers
 * and are filled only by ParseXml, which also replaces the tag with the parsed element's name. The
 * constructor is internal, so instances come from this library.
 */
using System;
using System.Xml;

namespace Galvira.EBICS
{
	public class EbicsHVSignerInfo : EbicsElement
	{
		private string m_sElementTag;
		private string m_sPartnerID;
		private string m_sUserID;
		private string m_sName;
		private DateTime m_tTimestamp;
		private string m_sAuthorisationLevel;

		internal EbicsHVSignerInfo(string sElementTag)
		{
			if (sElementTag == null) throw new ArgumentNullException();
			if (sElementTag == string.Empty) throw new ArgumentException("ElementTag");

			m_sElementTag = sElementTag;
		}

		internal string ElementTag {
			get { return m_sElementTag; }
		}

		public string PartnerID {
			get { return m_sPartnerID; }
		}

		public string UserID {
			get { return m_sUserID; }
		}

		public string Name {
			get { return m_sName; }
		}

		public DateTime Timestamp {
			get { return m_tTimestamp; }
		}

		public string AuthorisationLevel {
			get { return m_sAuthorisationLevel; }
		}

		public override XmlElement BuildXml(XmlDocument xmlDocument, EbicsVersion nVersion)
		{
			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			XmlElement xmlElement = xmlDocument.CreateElement(m_sElementTag, sEbicsNamespace);
			EbicsUtil.AppendElement(xmlElement, "PartnerID", sEbicsNamespace, m_sPartnerID);
			EbicsUtil.AppendElement(xmlElement, "UserID", sEbicsNamespace, m_sUserID);
			EbicsUtil.AppendElement(xmlElement, "Name", sEbicsNamespace, m_sName);
			// A Timestamp still at DateTime.MinValue counts as unset and is left out.
			if (m_tTimestamp > DateTime.MinValue) {
				// Utc mode converts the value to UTC and writes it with a Z suffix, while parsing
				// with RoundtripKind keeps whatever kind the string indicates.
				string sTimestamp = XmlConvert.ToString(m_tTimestamp, XmlDateTimeSerializationMode.Utc);
				EbicsUtil.AppendElement(xmlElement, "Timestamp", sEbicsNamespace, sTimestamp);
			}
			// The level goes into a Permission element's AuthorisationLevel attribute, which is
			// written only when a level is set.
			if (m_sAuthorisationLevel != null) {
				XmlElement xmlPermission = xmlDocument.CreateElement("Permission", sEbicsNamespace);
				xmlPermission.SetAttribute("AuthorisationLevel", m_sAuthorisationLevel);
				xmlElement.AppendChild(xmlPermission);
			}

			return xmlElement;
		}

		public override void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			m_sElementTag = xmlElement.LocalName;
			m_sPartnerID = null;
			m_sUserID = null;
			m_sName = null;
			m_tTimestamp = DateTime.MinValue;
			m_sAuthorisationLevel = null;

			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			m_sPartnerID = EbicsUtil.GetElement(xmlElement, "PartnerID", sEbicsNamespace);
			m_sUserID = EbicsUtil.GetElement(xmlElement, "UserID", sEbicsNamespace);
			m_sName = EbicsUtil.GetElement(xmlElement, "Name", sEbicsNamespace);
			string sTimestamp = EbicsUtil.GetElement(xmlElement, "Timestamp", sEbicsNamespace);
			if (sTimestamp != null) {
				m_tTimestamp = XmlConvert.ToDateTime(sTimestamp, XmlDateTimeSerializationMode.RoundtripKind);
			}
			XmlElement xmlPermission = xmlElement["Permission", sEbicsNamespace];
			if (xmlPermission != null) {
				string sAuthorisationLevel = xmlPermission.GetAttribute("AuthorisationLevel");
				// GetAttribute returns an empty string for a missing attribute, so both a missing
				// and an empty AuthorisationLevel become null. This matches BuildXml, which then
				// omits Permission.
				m_sAuthorisationLevel = (sAuthorisationLevel != string.Empty) ? sAuthorisationLevel : null;
			}
		}
	}
}
