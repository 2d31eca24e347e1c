/*
 * Holds an optional start and end date and maps them to and from a DateRange XML element, with
 * DateTime.MinValue meaning an unset bound. Both BuildXml and ParseXml run _Validate, which
 * accepts either no bounds or both bounds with the start not after the end. Only the date part is
 * written or read.
 */
using System;
using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// Represents an EBICS DateRange element.
	/// </summary>

	public class EbicsDateRange : EbicsElement
	{
		public DateTime DateRangeStart {
			get { return m_tDateRangeStart; }
			set { m_tDateRangeStart = value; }
		}
		private DateTime m_tDateRangeStart;

		public DateTime DateRangeEnd {
			get { return m_tDateRangeEnd; }
			set {
				// MaxValue is no end date, so callers may not set it.
				if (value == DateTime.MaxValue) throw new ArgumentOutOfRangeException("EbicsDateRange.DateRangeEnd");
				m_tDateRangeEnd = value;
			}
		}
		private DateTime m_tDateRangeEnd;

		public override XmlElement BuildXml(XmlDocument xmlDocument, EbicsVersion nVersion)
		{
			if (!_Validate()) throw new InvalidOperationException("EbicsDateRange.BuildXml");

			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			XmlElement xmlDateRange = xmlDocument.CreateElement("DateRange", sEbicsNamespace);
			// Each bound is written only when set, in yyyy-MM-dd form, so any time of day is
			// dropped.
			if (m_tDateRangeStart != DateTime.MinValue) {
				XmlElement xmlStart = xmlDocument.CreateElement("Start", sEbicsNamespace);
				xmlStart.InnerText = XmlConvert.ToString(m_tDateRangeStart, "yyyy-MM-dd");
				xmlDateRange.AppendChild(xmlStart);
			}
			if (m_tDateRangeEnd != DateTime.MinValue) {
				XmlElement xmlEnd = xmlDocument.CreateElement("End", sEbicsNamespace);
				xmlEnd.InnerText = XmlConvert.ToString(m_tDateRangeEnd, "yyyy-MM-dd");
				xmlDateRange.AppendChild(xmlEnd);
			}
			return xmlDateRange;
		}

		public override void ParseXml(XmlElement xmlElement, EbicsVersion nVersion)
		{
			if (xmlElement.LocalName != "DateRange") {
				throw new EbicsException("EbicsDateRange: Bad XML");
			}

			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			m_tDateRangeStart = DateTime.MinValue;
			// An absent bound stays MinValue, unset, so the check below takes both bounds or neither.
			m_tDateRangeEnd = DateTime.MinValue;
			if (xmlElement != null) {
				string sStart = EbicsUtil.GetElement(xmlElement, "Start", sEbicsNamespace);
				if (sStart != null) {
					m_tDateRangeStart = XmlConvert.ToDateTime(sStart, "yyyy-MM-dd");
				}
				string sEnd = EbicsUtil.GetElement(xmlElement, "End", sEbicsNamespace);
				if (sEnd != null) {
					m_tDateRangeEnd = XmlConvert.ToDateTime(sEnd, "yyyy-MM-dd");
				}
			}

			// A range with only an End, or with an End before its Start, throws here after the
			// fields have already been overwritten by the parse.
			if (!_Validate()) throw new EbicsException("EbicsDateRange: Bad XML");
		}

		/// <summary>
		/// Returns true for no bounds, or for both bounds with Start not later than End. Equal
		/// dates pass, so a one-day range is valid, while a single bound fails.
		/// </summary>
		private bool _Validate()
		{
			if ((m_tDateRangeStart == DateTime.MinValue) && (m_tDateRangeEnd == DateTime.MinValue)) return true;
			if ((m_tDateRangeStart == DateTime.MinValue) || (m_tDateRangeEnd == DateTime.MinValue) || (m_tDateRangeStart > m_tDateRangeEnd)) return false;
			return true;
		}
	}
}
