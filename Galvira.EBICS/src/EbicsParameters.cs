/*
 * Keeps named values in a SortedList, so AppendXml writes Parameter elements sorted by name.
 * ExtractXml reads them back, turning typed text into bool or int and keeping the rest as strings;
 * the indexer raises Changed only on a real change.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Xml;

namespace Galvira.EBICS
{
	/// <summary>
	/// Named values (string, bool or int) kept with a contact or sent as generic order parameters.
	/// </summary>

	public class EbicsParameters
	{
		private SortedList m_vParameters = new SortedList();

		public event EventHandler Changed;

		/// <summary>
		/// A missing name reads as null; setting null removes the entry.
		/// </summary>
		public object this[string sName]
		{
			get { return m_vParameters[sName]; }
			set {
				// Setting a value equal to the current one returns without raising Changed, and so
				// does setting null for a missing name.
				if (Equals(m_vParameters[sName], value)) return;
				if (value == null) m_vParameters.Remove(sName);
				else m_vParameters[sName] = value;
				if (Changed != null) Changed(this, EventArgs.Empty);
			}
		}

		public void AppendXml(XmlElement xmlParent, EbicsVersion nVersion)
		{
			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			foreach (DictionaryEntry aEntry in m_vParameters) {
				XmlElement xmlParameter = xmlParent.OwnerDocument.CreateElement("Parameter", sEbicsNamespace);
				EbicsUtil.AppendElement(xmlParameter, "Name", sEbicsNamespace, (string) aEntry.Key);
				XmlElement xmlValue = xmlParent.OwnerDocument.CreateElement("Value", sEbicsNamespace);
				// A bool is typed "boolean" and written "true" or "false", an int is typed "int",
				// and anything else is typed "string" and written with invariant culture; for
				// example, 5 becomes "5".
				xmlValue.SetAttribute("Type", (aEntry.Value is bool) ? "boolean" : (aEntry.Value is int) ? "int" : "string");
				xmlValue.InnerText = (aEntry.Value is bool) ? XmlConvert.ToString((bool) aEntry.Value) : Convert.ToString(aEntry.Value, CultureInfo.InvariantCulture);
				xmlParameter.AppendChild(xmlValue);
				xmlParent.AppendChild(xmlParameter);
			}
		}

		/// <summary>
		/// Replace the whole content with the Parameter elements below xmlParent.
		/// </summary>
		public void ExtractXml(XmlElement xmlParent, EbicsVersion nVersion)
		{
			string sEbicsNamespace = EbicsVersionConverter.GetEbicsNamespace(nVersion);
			m_vParameters.Clear();
			foreach (XmlElement xmlParameter in xmlParent.GetElementsByTagName("Parameter", sEbicsNamespace)) {
				XmlElement xmlValue = xmlParameter["Value", sEbicsNamespace];
				object aValue = xmlValue.InnerText;
				// A missing or unknown Type keeps the text; malformed boolean or int text makes
				// XmlConvert throw.
				switch (xmlValue.GetAttribute("Type")) {
				case "boolean":
					aValue = XmlConvert.ToBoolean(xmlValue.InnerText);
					break;
				case "int":
					aValue = XmlConvert.ToInt32(xmlValue.InnerText);
					break;
				}
				// Writing to the list directly raises no Changed, and a repeated Name keeps its
				// last value.
				m_vParameters[EbicsUtil.GetElement(xmlParameter, "Name", sEbicsNamespace)] = aValue;
			}
		}
	}
}
