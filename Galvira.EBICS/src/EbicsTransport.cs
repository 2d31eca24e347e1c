/*
 * Sends one EBICS request document as an HTTP POST of UTF-8 XML to the contact's HostURL, with its
 * timeout, and parses the answer body as XML. When tracing is verbose, both documents are written
 * to System.Diagnostics.Trace.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml;

namespace Galvira.EBICS.Win32
{
	/// <summary>
	/// Posts EBICS requests to the contact's HostURL.
	/// </summary>

	public class EbicsTransport
	{
		/// <summary>
		/// Send one request document and return the answer document.
		/// </summary>
		public XmlDocument Send(EbicsContact aContact, XmlDocument xmlRequest)
		{
			_Trace("EBICS request", xmlRequest);
			HttpWebRequest aRequest = (HttpWebRequest) WebRequest.Create(aContact.HostURL);
			aRequest.Method = "POST";
			aRequest.ContentType = "text/xml; charset=UTF-8";
			// HttpWebRequest.Timeout is in milliseconds, so HostTimeout is read in that unit.
			aRequest.Timeout = aContact.HostTimeout;
			// The request stream is closed before GetResponse so the body is complete when the
			// answer is awaited.
			using (Stream aStream = aRequest.GetRequestStream()) {
				EbicsUtil.XmlToStream(xmlRequest, aStream);
			}
			XmlDocument xmlResponse;
			using (WebResponse aResponse = aRequest.GetResponse()) {
				using (Stream aStream = aResponse.GetResponseStream()) {
					xmlResponse = EbicsUtil.StreamToXml(aStream);
				}
			}
			_Trace("EBICS response", xmlResponse);
			return xmlResponse;
		}

		private static void _Trace(string sCategory, XmlDocument xmlDocument)
		{
			if (EbicsUtil.TraceSwitch.TraceVerbose) Trace.WriteLine(xmlDocument.OuterXml, sCategory);
		}
	}
}
