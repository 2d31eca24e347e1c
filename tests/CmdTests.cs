/*
 * Drives the command line tool through TestUtil.RunCmd, checking exit codes, stderr text and
 * written files. With -fakefile, as the assertions compare, an upload writes its order data to
 * that file and a download takes its data from it, so no bank is involved.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Xunit;

namespace Galvira.EBICS.Tests
{
	public class CmdTests
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so every test writes into a folder of its
		/// own.
		/// </summary>
		private string m_sDir = TestUtil.NewFolder();
		private string sOut, sErr;

		private string _File(string sName, string sContent)
		{
			string sPath = Path.Combine(m_sDir, sName);
			// Written without a byte order mark, so the file holds only the document's UTF-8 bytes
			// for the byte-for-byte comparisons.
			File.WriteAllText(sPath, sContent, new UTF8Encoding(false));
			return sPath;
		}

		private string _Document(string sMessage, string sId)
		{
			return "<?xml version=\"1.0\" encoding=\"utf-8\"?><Document xmlns=\"urn:iso:std:iso:20022:tech:xsd:" + sMessage + "\"><Id>" + sId + "</Id></Document>";
		}

		[Theory]
		[InlineData("")]
		[InlineData("upload -ordertype /debug")]
		public void Usage(string sArgs)
		{
			// RemoveEmptyEntries turns the empty case into no arguments at all, instead of one
			// empty argument.
			Assert.Equal(-1, TestUtil.RunCmd("", out sOut, out sErr, sArgs.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
			Assert.Contains("-contactname", sErr);
		}

		[Fact]
		public void FakeUploadWritesOrderData()
		{
			string sData = _File("pain.xml", _Document("pain.001.001.03", "1"));
			string sFake = Path.Combine(m_sDir, "out.bin");
			Assert.Equal(0, TestUtil.RunCmd("", out sOut, out sErr, "upload", "-ordertype", "CCT", "-orderdata", sData, "-fakefile", sFake));
			Assert.Equal(File.ReadAllBytes(sData), File.ReadAllBytes(sFake));
		}

		[Fact]
		public void FakeConXmlUploadAndDownload()
		{
			string sA = _File("a.xml", _Document("pain.001.001.03", "A"));
			string sB = _File("b.xml", _Document("camt.053.001.02", "B"));
			string sFake = Path.Combine(m_sDir, "out.xml");
			// Both files, joined by ';', go into one conxml document, with each message under an
			// element named from its message type, as pain.001 becomes MsgPain001.
			Assert.Equal(0, TestUtil.RunCmd("", out sOut, out sErr, "upload", "-ordertype", "CCT", "-conxml", sA + ";" + sB, "-fakefile", sFake));
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.Load(sFake);
			Assert.Equal("conxml", xmlDocument.DocumentElement.LocalName);
			Assert.Equal("A", xmlDocument.DocumentElement["MsgPain001"].FirstChild.InnerText);
			Assert.Equal("B", xmlDocument.DocumentElement["MsgCamt053"].FirstChild.InnerText);

			string sParts = Path.Combine(m_sDir, "part.xml");
			// The download splits the conxml file back up and writes the messages, in order, to
			// part-1.xml and part-2.xml, numbered from the name given.
			Assert.Equal(0, TestUtil.RunCmd("", out sOut, out sErr, "download", "-ordertype", "C53", "-conxml", sParts, "-fakefile", sFake));
			Assert.Equal(_Document("pain.001.001.03", "A"), File.ReadAllText(Path.Combine(m_sDir, "part-1.xml")));
			Assert.Equal(_Document("camt.053.001.02", "B"), File.ReadAllText(Path.Combine(m_sDir, "part-2.xml")));
		}

		[Fact]
		public void FakeDownloadWritesOrderData()
		{
			// The CR LF must come back unchanged, because the bytes are compared.
			string sFake = _File("in.txt", ":20:STARTUMS\r\n");
			string sData = Path.Combine(m_sDir, "sta.txt");
			Assert.Equal(0, TestUtil.RunCmd("", out sOut, out sErr, "download", "-ordertype", "STA", "-orderdata", sData, "-fakefile", sFake));
			Assert.Equal(File.ReadAllBytes(sFake), File.ReadAllBytes(sData));
		}

		[Theory]
		[InlineData("download -orderdata a -conxml b", "nicht beide")]
		[InlineData("send -orderdata a", "Unbekannte Aktion")]
		[InlineData("download -orderdata a -contactfile /nonexistent/c.xml", "Datei /nonexistent/c.xml nicht gefunden")]
		[InlineData("download -orderdata a -contactname Nobody", "Bankzugang Nobody nicht gefunden")]
		[InlineData("download -orderdata a", "Bankzugang nicht spezifiziert")]
		public void ErrorMessages(string sArgs, string sMessage)
		{
			Assert.Equal(-1, TestUtil.RunCmd("", out sOut, out sErr, sArgs.Split(' ')));
			Assert.Contains(sMessage, sErr);
		}
	}
}
