/*
 * Runs the command line tool against the test bank that the "Bank" collection fixture shares. The
 * bank keeps an inbox for uploads and an outbox for downloads in its folder. Uploads are checked
 * against the newest inbox file of the order type. Downloads are checked through the written file,
 * the trace log and the return code printed on standard output. Since all tests share one bank,
 * lookups take the newest file instead of assuming an empty inbox.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Xunit;

namespace Galvira.EBICS.Tests
{
	[Collection("Bank")]
	public class OrderTests
	{
		private Bank m_aBank;
		private string sOut, sErr;

		public OrderTests(Bank aBank)
		{
			m_aBank = aBank;
		}

		private string _Path(string sName)
		{
			return Path.Combine(m_aBank.Folder, sName);
		}

		/// <summary>
		/// Sorts by the number between the last dash and the first dot that follows, so CCT-12.xml
		/// beats CCT-9.xml though it sorts lower as text.
		/// </summary>
		private string _Inbox(string sOrderType)
		{
			// The newest: the bank numbers its inbox files in order
			return Directory.GetFiles(_Path("inbox"), sOrderType + "-*").OrderBy(sFile => int.Parse(sFile.Split('-').Last().Split('.')[0])).Last();
		}

		[Theory]
		[InlineData("CCT", "-contactfile", "USER1", "<Document/>")]
		[InlineData("BIG", "-contactname", "USER1", null)]
		[InlineData("A04", "-contactfile", "CRLF", "Zeile 1\r\nZeile 2\n\x1A")]
		public void UploadLandsInInbox(string sOrderType, string sContactOption, string sUserID, string sData)
		{
			// USER1 uses the fixture's contact, and other users are set up with A004, X002 and
			// E002. The CRLF case thus signs with the filtering version, yet the inbox must still
			// get the bytes unchanged.
			string sContact = (sUserID == "USER1") ? m_aBank.Contact : m_aBank.SetUp(sUserID, "H003 A004 X002 E002", out sOut);
			// Without given data, 1,500,000 random bytes make a large upload.
			byte[] vbData = new byte[1500000];
			if (sData != null) vbData = Encoding.ASCII.GetBytes(sData);
			else new Random().NextBytes(vbData);
			File.WriteAllBytes(_Path(sOrderType + ".dat"), vbData);
			// Reloads the default contact folder so the -contactname lookup sees contacts saved
			// since it was last read.
			Admin.EbicsAdmin.DefaultFolder.Refresh();
			Assert.Equal(0, TestUtil.RunCmd("", out sOut, out sErr, "upload", "-ordertype", sOrderType, "-orderdata", _Path(sOrderType + ".dat"), sContactOption, (sContactOption == "-contactname") ? sUserID : sContact, "-pin", "secret"));
			Assert.Equal("000000 EBICS_OK", sOut.Trim());
			Assert.Equal(vbData, File.ReadAllBytes(_Inbox(sOrderType)));
		}

		[Fact]
		public void ConXmlUploadAndDownload()
		{
			File.WriteAllText(_Path("a.xml"), "<Document xmlns='urn:iso:std:iso:20022:tech:xsd:pain.001.001.03'>A</Document>");
			File.WriteAllText(_Path("b.xml"), "<Document xmlns='urn:iso:std:iso:20022:tech:xsd:pain.008.001.02'>B</Document>");
			Assert.Equal(0, TestUtil.RunCmd("", out sOut, out sErr, "upload", "-ordertype", "CON", "-conxml", _Path("a.xml") + ";" + _Path("b.xml"), "-contactfile", m_aBank.Contact, "-pin", "secret"));
			XmlDocument xmlContainer = new XmlDocument();
			xmlContainer.Load(_Inbox("CON"));
			// After its first 19 characters, the container's text must be A then B, the documents
			// in upload order.
			Assert.Equal("AB", xmlContainer.DocumentElement.InnerText.Substring(19));

			// The uploaded container is served back as C53. -conxml splits it into numbered files,
			// and the second, c53-2.xml, holds document B.
			File.Copy(_Inbox("CON"), _Path("outbox/C53.xml"));
			Assert.Equal(0, TestUtil.RunCmd("", out sOut, out sErr, "download", "-ordertype", "C53", "-conxml", _Path("c53.xml"), "-contactfile", m_aBank.Contact, "-pin", "secret"));
			Assert.EndsWith(">B</Document>", File.ReadAllText(_Path("c53-2.xml")));
		}

		[Fact]
		public void CmdAloneLoadsBouncyCastleFromItsResources()
		{
			string sDir = TestUtil.NewFolder();
			// Only the command and the library are copied, so nothing else sits beside them. The
			// /debug output must report the assembly resolver succeeding, and the upload must
			// still arrive.
			foreach (string sFile in new string[] { "EbicsCmd.exe", "Galvira.EBICS.dll" }) {
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sFile), Path.Combine(sDir, sFile));
			}
			File.WriteAllText(_Path("alone.xml"), "<Document>alone</Document>");
			Process aCmd = Bank.Start(Path.Combine(sDir, "EbicsCmd.exe"), "upload -ordertype CCT -orderdata " + _Path("alone.xml") + " -contactfile " + m_aBank.Contact + " -pin secret /debug");
			aCmd.StandardInput.Close();
			Assert.Contains("AssemblyResolver: erfolgreich", aCmd.StandardOutput.ReadToEnd());
			Assert.Equal("<Document>alone</Document>", File.ReadAllText(_Inbox("CCT")));
		}

		[Fact]
		public void DownloadFetchesOutboxOnce()
		{
			// The first download gets the outbox file, which the bank then keeps under
			// outbox/sent. The trace must show the date range sent and the return code 011000.
			File.WriteAllText(_Path("outbox/STA.txt"), ":20:STARTUMS\r\n:25:50010517/123\r\n");
			string[] vsArgs = { "download", "-ordertype", "STA", "-orderdata", _Path("sta.txt"), "-fromdate", "2026-01-01", "-todate", "2026-01-31", "-contactfile", m_aBank.Contact, "-pin", "secret", "-trace", _Path("trace.log") };
			Assert.Equal(0, TestUtil.RunCmd("", out sOut, out sErr, vsArgs));
			Assert.Equal(File.ReadAllText(_Path("outbox/sent/STA.txt")), File.ReadAllText(_Path("sta.txt")));
			string sTrace = File.ReadAllText(_Path("trace.log"));
			Assert.Contains("<DateRange><Start>2026-01-01</Start><End>2026-01-31</End></DateRange>", sTrace);
			Assert.Contains("<ReturnCode>011000</ReturnCode>", sTrace);
			// Repeating the call finds nothing left. The exit codes expected here match the first
			// two digits of the return code, as 090005 gives 9.
			Assert.Equal(9, TestUtil.RunCmd("", out sOut, out sErr, vsArgs));
			Assert.Equal("090005 EBICS_NO_DOWNLOAD_DATA_AVAILABLE", sOut.Trim());
		}

		[Fact]
		public void ChipCardPinFromReader()
		{
			EbicsContact aContact = new EbicsContact();
			aContact.Load(m_aBank.Contact, EbicsVersion.H003);
			aContact.SecurityMediumType = EbicsSecurityMediumType.SmartCard;
			aContact.Save(_Path("card.xml"), EbicsVersion.H003);
			File.WriteAllText(_Path("card.txt"), "card");
			// With no -pin, the smart card path reads "secret" from standard input.
			Assert.Equal(0, TestUtil.RunCmd("secret\n", out sOut, out sErr, "upload", "-ordertype", "CRD", "-orderdata", _Path("card.txt"), "-contactfile", _Path("card.xml")));
			Assert.Equal("card", File.ReadAllText(_Inbox("CRD")));
		}

		[Theory]
		[InlineData("bank key", 9, "091008 EBICS_BANK_PUBKEY_UPDATE_REQUIRED")]
		[InlineData("user keys", 6, "061001 EBICS_AUTHENTICATION_FAILED")]
		public void BankRefusesWrongKeys(string sWrong, int nExitCode, string sAnswer)
		{
			EbicsContact aContact = new EbicsContact();
			aContact.Load(m_aBank.Contact, EbicsVersion.H003);
			if (sWrong == "bank key") {
				// Replacing the stored bank key with one built from TestUtil.RSA is expected to
				// draw 091008. Pointing the contact at a newly made key file is expected to draw
				// 061001.
				aContact.BankAuthenticationPubKey = new EbicsPrivKey(EbicsSecurityCode.X002, DateTime.UtcNow, TestUtil.RSA).GetPublicKeyInfo();
			}
			else {
				aContact.SecurityMediumID = _Path("other.dat");
				EbicsSecurityMediumFile aMedium = new EbicsSecurityMediumFile();
				aMedium.Create(aContact.SecurityMediumID, "secret");
				foreach (EbicsSecurityCode nCode in new EbicsSecurityCode[] { EbicsSecurityCode.A005, EbicsSecurityCode.X002, EbicsSecurityCode.E002 }) {
					aMedium.StorePrivKey(aContact, new EbicsPrivKey(nCode, DateTime.UtcNow, TestUtil.RSA));
				}
			}
			aContact.Save(_Path("wrong.xml"), EbicsVersion.H003);
			File.WriteAllText(_Path("wrong.txt"), "x");
			Assert.Equal(nExitCode, TestUtil.RunCmd("", out sOut, out sErr, "upload", "-ordertype", "CCT", "-orderdata", _Path("wrong.txt"), "-contactfile", _Path("wrong.xml"), "-pin", "secret"));
			Assert.StartsWith(sAnswer, sOut);
		}
	}
}
