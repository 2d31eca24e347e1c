/*
 * Covers library parts that work without a bank. These are a contact folder that mirrors each
 * contact into its own XML file, the contact XML round trip and its setter checks, HTD partner
 * info parsing, the data buffer with its encodings and checksum, the line-end-filtering digest,
 * and order parameter classes that build and parse XML. Each test builds inputs in memory or in a
 * new folder, then reads results back through a second object. A pass therefore shows the data
 * really went through storage or XML.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using Galvira.Crypto;
using Galvira.EBICS.Admin;
using Xunit;

namespace Galvira.EBICS.Tests
{
	public class LibraryTests
	{
		[Fact]
		public void ContactFolderStoresEveryChange()
		{
			string sDir = TestUtil.NewFolder();
			// Adding writes a file named by the GUID. Later property changes are saved at once,
			// which a second folder instance proves by reading HOST1 from disk.
			EbicsContactFolder aFolder = new EbicsContactFolder(sDir, null);
			EbicsContact aContact = new EbicsContact();
			aContact.ContactName = "Bank A";
			aFolder.Add(aContact);
			string sFile = Path.Combine(sDir, aContact.ContactGuid + ".xml");
			Assert.True(File.Exists(sFile));

			aContact.HostID = "HOST1";
			Assert.Equal("HOST1", new EbicsContactFolder(sDir, null).Find("Bank A").HostID);
			// With the file deleted, changes made inside BeginUpdate write nothing until
			// EndUpdate, which then saves all of them, the integer parameter included.
			File.Delete(sFile);
			aContact.BeginUpdate();
			aContact.PartnerID = "PARTNER1";
			aContact.Parameters["Count"] = 2;
			Assert.False(File.Exists(sFile));
			aContact.EndUpdate();
			EbicsContact aReread = new EbicsContactFolder(sDir, null).Find("Bank A");
			Assert.Equal("PARTNER1", aReread.PartnerID);
			Assert.Equal(2, aReread.Parameters["Count"]);

			// Find on the original folder returns the same object, not a copy. Remove deletes the
			// file as well as the entry.
			Assert.Same(aContact, aFolder.Find("Bank A"));
			aFolder.Remove(aContact);
			Assert.False(File.Exists(sFile));
			Assert.Null(aFolder.Find("Bank A"));
			Assert.Same(EbicsContactFolder.Default, EbicsAdmin.DefaultFolder);
		}

		[Fact]
		public void ContactXmlKeepsEverySetting()
		{
			EbicsContact aContact = new EbicsContact();
			// Spaces at both ends; the loaded contact must come back trimmed to "Bank B".
			aContact.ContactName = " Bank B ";
			aContact.Version = EbicsVersion.H003;
			aContact.HostID = "HOST";
			aContact.PartnerID = "PARTNER";
			aContact.UserID = "USER";
			aContact.SystemID = "SYSTEM";
			aContact.SecurityMedium = "0200";
			aContact.SecurityMediumType = EbicsSecurityMediumType.SmartCard;
			aContact.SecurityMediumID = "card.key";
			aContact.SecurityMediumAssemblyName = "Media.dll";
			aContact.SecurityMediumClassName = "Media.Card";
			aContact.AuthenticationVersion = EbicsSecurityCode.X002;
			aContact.EncryptionVersion = EbicsSecurityCode.E002;
			aContact.SignatureVersion = EbicsSecurityCode.A006;
			aContact.HostURL = "https://bank.example/ebics";
			aContact.HostTimeout = 5000;
			// Parameters keep their value types through XML: the bool returns as true and the
			// string keeps its inner space.
			aContact.Parameters["Flag"] = true;
			aContact.Parameters["Text"] = "a b";
			MemoryStream aStream = new MemoryStream();
			aContact.Save(aStream, EbicsVersion.H003);

			EbicsContact aLoaded = new EbicsContact();
			aLoaded.Load(new MemoryStream(aStream.ToArray()), EbicsVersion.H003);
			Assert.Equal(aContact.ContactGuid, aLoaded.ContactGuid);
			Assert.Equal("Bank B", aLoaded.ContactName);
			Assert.Equal(EbicsVersion.H003, aLoaded.Version);
			Assert.Equal("HOST PARTNER USER SYSTEM", string.Join(" ", aLoaded.HostID, aLoaded.PartnerID, aLoaded.UserID, aLoaded.SystemID));
			Assert.Equal("0200 SmartCard card.key Media.dll Media.Card", string.Join(" ", aLoaded.SecurityMedium, aLoaded.SecurityMediumType, aLoaded.SecurityMediumID, aLoaded.SecurityMediumAssemblyName, aLoaded.SecurityMediumClassName));
			Assert.Equal("X002 E002 A006", string.Join(" ", aLoaded.AuthenticationVersion, aLoaded.EncryptionVersion, aLoaded.SignatureVersion));
			Assert.Equal("https://bank.example/ebics", aLoaded.HostURL);
			Assert.Equal(5000, aLoaded.HostTimeout);
			Assert.Equal(true, aLoaded.Parameters["Flag"]);
			Assert.Equal("a b", aLoaded.Parameters["Text"]);

			// Each setter throws before storing. The rejected values are a 36-character HostID, a
			// blank UserID or name, a SecurityMedium containing a letter, a signature version used
			// for authentication and the reverse, a plain http URL, and a negative timeout. Zero
			// is accepted and means the default timeout.
			Assert.Throws<ArgumentException>(() => aContact.HostID = new string('H', 36));
			Assert.Throws<ArgumentException>(() => aContact.UserID = "  ");
			Assert.Throws<ArgumentException>(() => aContact.ContactName = " ");
			Assert.Throws<ArgumentException>(() => aContact.SecurityMedium = "02a0");
			Assert.Throws<ArgumentException>(() => aContact.AuthenticationVersion = EbicsSecurityCode.A005);
			Assert.Throws<ArgumentException>(() => aContact.SignatureVersion = EbicsSecurityCode.X002);
			Assert.Throws<ArgumentException>(() => aContact.HostURL = "http://bank.example/ebics");
			Assert.Throws<ArgumentOutOfRangeException>(() => aContact.HostTimeout = -1);
			aContact.HostTimeout = 0;
			Assert.Equal(EbicsContact.DEFAULTHOSTTIMEOUT, aContact.HostTimeout);
			// An unknown version string raises EbicsException rather than ArgumentException.
			Assert.Throws<EbicsException>(() => EbicsVersionConverter.FromString("H009"));
		}

		[Fact]
		public void HTDLoadsPartnerInfo()
		{
			// Includes a comment node, line breaks between elements, and a third AccountInfo after
			// the OrderInfo elements. Only the two accounts before the order infos are expected
			// back, and A2 loads without a description.
			string sHTD = "<HTDResponseOrderData xmlns='http://www.ebics.org/H003'><PartnerInfo>"
				+ "<AddressInfo><Name>Firma</Name><Street>Weg 1</Street><PostCode>12345</PostCode><City>Stadt</City><Country>DE</Country></AddressInfo>"
				+ "<BankInfo><HostID>HOST</HostID></BankInfo>\n"
				+ "<AccountInfo ID='A1' Currency='EUR' Description='Giro'><AccountNumber>123</AccountNumber><BankCode>50010517</BankCode><AccountHolder>Firma</AccountHolder></AccountInfo>\n"
				+ "<!-- second --><AccountInfo ID='A2' Currency='USD'><AccountNumber>456</AccountNumber></AccountInfo>"
				+ "<OrderInfo><OrderType>CCT</OrderType><TransferType>Upload</TransferType><Description>SEPA</Description><NumSigRequired>2</NumSigRequired></OrderInfo>"
				+ "<OrderInfo><OrderType>STA</OrderType><TransferType>Download</TransferType></OrderInfo>"
				+ "<AccountInfo ID='A3'/></PartnerInfo></HTDResponseOrderData>";
			EbicsHTDResponseOrderData aHTD = new EbicsHTDResponseOrderData();
			aHTD.Load(new MemoryStream(Encoding.UTF8.GetBytes(sHTD)), EbicsVersion.H003);
			Assert.Equal("Firma Weg 1 12345 Stadt DE", string.Join(" ", aHTD.AddressInfo.Name, aHTD.AddressInfo.Street, aHTD.AddressInfo.PostCode, aHTD.AddressInfo.City, aHTD.AddressInfo.Country));
			Assert.Equal(2, aHTD.AccountInfos.Count);
			Assert.Equal("A1 EUR Giro 123 50010517 Firma", string.Join(" ", aHTD.AccountInfos[0].ID, aHTD.AccountInfos[0].Currency, aHTD.AccountInfos[0].Description, aHTD.AccountInfos[0].AccountNumber, aHTD.AccountInfos[0].BankCode, aHTD.AccountInfos[0].AccountHolder));
			Assert.Equal("456", aHTD.AccountInfos[1].AccountNumber);
			Assert.Equal(2, aHTD.OrderInfos.Count);
			Assert.Equal("CCT Upload SEPA 2", string.Join(" ", aHTD.OrderInfos[0].OrderType, aHTD.OrderInfos[0].TransferType, aHTD.OrderInfos[0].Description, aHTD.OrderInfos[0].NumSigRequired));
			Assert.Equal("STA", aHTD.OrderInfos[1].OrderType);
		}

		[Fact]
		public void DataBufferAndDigestFilter()
		{
			// A one-byte view, 0x57, at offset 2 of the array. Appending the text makes
			// "Wikipedia", whose Adler-32 checksum is 0x11E60398.
			EbicsDataBuffer aBuffer = new EbicsDataBuffer(new byte[] { 9, 9, 0x57 }, 2, 1);
			aBuffer.AppendString("ikipedia");
			Assert.Equal(0x11E60398, aBuffer.ComputeAdler32());
			Assert.Equal("V2lraXBlZGlh", aBuffer.ToBase64());
			Assert.Equal("57696B697065646961", aBuffer.ToHex());
			Assert.Equal("Wikipedia", new EbicsDataBuffer("V2lraXBlZGlh").ToString());

			byte[] vbBytes = { 1, 2, 3, 4, 5, 6 };
			// The buffer shares vbBytes. Shrinking to 1 and growing back to 3 zero-fills the two
			// regained bytes, so the 4 and 5 in the array become 0, while the 6 beyond the new
			// length stays.
			aBuffer = new EbicsDataBuffer(vbBytes, 2, 4);
			aBuffer.Length = 1;
			aBuffer.Length = 3;
			Assert.Equal(new byte[] { 3, 0, 0 }, aBuffer.ToArray());
			Assert.Equal(new byte[] { 1, 2, 3, 0, 0, 6 }, vbBytes);

			// The filter type is reached by name through reflection. It hashes RIPEMD-160 while
			// skipping CR, LF and 0x1A, so "ab" and "a\r\nb\x1A" match but a space still counts.
			CryDigest aFilter = (CryDigest) Activator.CreateInstance(Type.GetType("Galvira.EBICS.EbicsDigestFilter, Galvira.EBICS"), CryDigestAlgorithm.RIPEMD160);
			Assert.Equal(_Hash(aFilter, "ab"), _Hash(aFilter, "a\r\nb\x1A"));
			Assert.NotEqual(_Hash(aFilter, "ab"), _Hash(aFilter, "a b"));
		}

		/// <summary>
		/// Initialize comes first so one digest instance can hash several strings in turn.
		/// </summary>
		private static string _Hash(CryDigest aDigest, string s)
		{
			byte[] vbBytes = Encoding.ASCII.GetBytes(s);
			aDigest.Initialize();
			aDigest.HashCore(vbBytes, 0, vbBytes.Length);
			return Convert.ToBase64String(aDigest.HashFinal());
		}

		[Fact]
		public void OrderParamsBuildAndParse()
		{
			XmlDocument xmlDocument = new XmlDocument();
			EbicsStandardOrderParams aStandard = new EbicsStandardOrderParams();
			aStandard.DateRange = new EbicsDateRange();
			aStandard.DateRange.DateRangeStart = new DateTime(2026, 1, 1);
			aStandard.DateRange.DateRangeEnd = new DateTime(2026, 1, 31);
			// Dates are written as yyyy-MM-dd inside Start and End, in the H003 namespace.
			XmlElement xmlElement = aStandard.BuildXml(xmlDocument, EbicsVersion.H003);
			Assert.Equal("<StandardOrderParams xmlns=\"http://www.ebics.org/H003\"><DateRange><Start>2026-01-01</Start><End>2026-01-31</End></DateRange></StandardOrderParams>", xmlElement.OuterXml);
			aStandard = new EbicsStandardOrderParams();
			aStandard.ParseXml(xmlElement, EbicsVersion.H003);
			Assert.Equal(new DateTime(2026, 1, 31), aStandard.DateRange.DateRangeEnd);
			// A DateRange with Start but no End is refused, while an empty DateRange parses and
			// builds back as an empty element.
			xmlDocument.LoadXml("<StandardOrderParams xmlns=\"http://www.ebics.org/H003\"><DateRange><Start>2026-01-01</Start></DateRange></StandardOrderParams>");
			Assert.Throws<EbicsException>(() => aStandard.ParseXml(xmlDocument.DocumentElement, EbicsVersion.H003));
			xmlDocument.LoadXml("<StandardOrderParams xmlns=\"http://www.ebics.org/H003\"><DateRange/></StandardOrderParams>");
			aStandard.ParseXml(xmlDocument.DocumentElement, EbicsVersion.H003);
			Assert.Equal("<DateRange xmlns=\"http://www.ebics.org/H003\" />", aStandard.DateRange.BuildXml(xmlDocument, EbicsVersion.H003).OuterXml);

			xmlDocument.LoadXml("<HVUOrderParams xmlns=\"http://www.ebics.org/H003\"><OrderTypes>CCT STA</OrderTypes></HVUOrderParams>");
			// The constructor's tag is replaced by the parsed element's name, so parsing HVU and
			// rebuilding reproduces the input exactly.
			EbicsHVListOrderParams aList = new EbicsHVListOrderParams("HVZOrderParams");
			aList.ParseXml(xmlDocument.DocumentElement, EbicsVersion.H003);
			Assert.Equal(xmlDocument.DocumentElement.OuterXml, aList.BuildXml(xmlDocument, EbicsVersion.H003).OuterXml);

			EbicsHVPickOrderParams aPick = new EbicsHVPickOrderParams("HVDOrderParams");
			aPick.OrderType = "CCT";
			aPick.OrderID = "A001";
			// A two-character order type is refused by the setter.
			Assert.Throws<ArgumentException>(() => aPick.OrderType = "CC");
			EbicsHVPickOrderParams aPicked = new EbicsHVPickOrderParams("X");
			// Parsing into an object made with tag "X" takes HVDOrderParams from the XML. The
			// unset PartnerID joins as empty, hence the double space.
			aPicked.ParseXml(aPick.BuildXml(xmlDocument, EbicsVersion.H003), EbicsVersion.H003);
			Assert.Equal("HVDOrderParams  CCT A001", string.Join(" ", aPicked.OrderParamsTag, aPicked.PartnerID, aPicked.OrderType, aPicked.OrderID));

			EbicsGenericOrderParams aGeneric = new EbicsGenericOrderParams();
			aGeneric.Parameters["Test"] = true;
			aGeneric.Parameters["Name"] = "x";
			EbicsGenericOrderParams aParsed = new EbicsGenericOrderParams();
			// Generic parameters round-trip with their types: the bool as true, the string as "x".
			aParsed.ParseXml(aGeneric.BuildXml(xmlDocument, EbicsVersion.H003), EbicsVersion.H003);
			Assert.Equal(true, aParsed.Parameters["Test"]);
			Assert.Equal("x", aParsed.Parameters["Name"]);
		}
	}
}
