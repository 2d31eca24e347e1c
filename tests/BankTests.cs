/*
 * Runs the example and the library against the EbicsBank fixture shared by the Bank collection,
 * then checks both the example's output and what the bank stored in its folder. Each theory case
 * uses its signature version as the user ID, so every case gets its own users file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Galvira.EBICS.Admin;
using Org.BouncyCastle.Math;
using Xunit;

namespace Galvira.EBICS.Tests
{
	[Collection("Bank")]
	public class BankTests
	{
		private Bank m_aBank;

		public BankTests(Bank aBank)
		{
			m_aBank = aBank;
		}

		private static IEbicsSecurityMedium _Open(EbicsContact aContact)
		{
			IEbicsSecurityMedium aMedium = aContact.CreateSecurityMedium();
			Assert.True(aMedium.Select(aContact.SecurityMediumID) && aMedium.Authenticate("secret"));
			return aMedium;
		}

		[Theory]
		[InlineData("A005", "H003 A005 X002 E002")]
		[InlineData("A004", "H002 A004 X001 E001")]
		[InlineData("A006", "H003 A006 X002 E002")]
		public void SetupInitialisesUser(string sUserID, string sVersions)
		{
			string sOut;
			string sFile = m_aBank.SetUp(sUserID, sVersions, out sOut);
			Assert.Contains("INI 000000 EBICS_OK, 000000", sOut);
			Assert.Contains("HIA 000000 EBICS_OK, 000000", sOut);
			Assert.Contains("HPB 000000 EBICS_OK, 000000", sOut);
			XmlDocument xmlUser = new XmlDocument();
			xmlUser.Load(Path.Combine(m_aBank.Folder, "users", "PARTNER1." + sUserID + ".xml"));
			// INI brings the signature key and HIA the authentication and encryption keys, so
			// there are three elements.
			Assert.Equal(3, xmlUser.DocumentElement.ChildNodes.Count);

			XmlDocument xmlBank = new XmlDocument();
			xmlBank.Load(Path.Combine(m_aBank.Folder, "bank.xml"));
			foreach (string sKey in new string[] { "authentication X002", "encryption E002" }) {
				RSA aRSA = RSA.Create();
				aRSA.FromXmlString(xmlBank.DocumentElement[sKey.Split(' ')[1]].InnerXml);
				RSAParameters aKey = aRSA.ExportParameters(false);
				// Recomputes the bank's key digest: SHA-256 over the lowercase hex exponent, a
				// space and the hex modulus, in Base64 as the example prints it.
				string sHex = new BigInteger(1, aKey.Exponent).ToString(16) + " " + new BigInteger(1, aKey.Modulus).ToString(16);
				Assert.Contains("Bank " + sKey.Split(' ')[0] + " key " + Convert.ToBase64String(new SHA256Managed().ComputeHash(Encoding.ASCII.GetBytes(sHex))), sOut);
			}
			EbicsContact aContact = new EbicsContact();
			aContact.Load(sFile, EbicsVersion.H003);
			Assert.Contains(Convert.ToBase64String(aContact.BankEncryptionPubKey.Digest), sOut);
			Assert.Equal(sVersions.Split(' ')[1], aContact.UserSignaturePubKey.Version.ToString());
			EbicsAdmin.DefaultFolder.Refresh();
			// The example added the contact in its own process, so the folder is refreshed before
			// the lookup.
			Assert.Equal(aContact.ContactGuid, EbicsAdmin.DefaultFolder.Find(sUserID).ContactGuid);

			// A second HIA sends the keys already on the medium.
			string sDigest = Convert.ToBase64String(aContact.UserEncryptionPubKey.Digest);
			IEbicsSecurityMedium aMedium = _Open(aContact);
			Assert.True(aContact.SendSystemKeys(aMedium).Success);
			Assert.Equal(sDigest, Convert.ToBase64String(aContact.UserEncryptionPubKey.Digest));
		}

		[Fact]
		public void HPBOfUnknownUserIsFatal()
		{
			EbicsContact aContact = new EbicsContact();
			aContact.Load(m_aBank.NewContact("UNKNOWN", "H003 A005 X002 E002"), EbicsVersion.H003);
			EbicsSecurityMediumFile aMedium = new EbicsSecurityMediumFile();
			aMedium.Create(aContact.SecurityMediumID, "secret");
			aMedium.StorePrivKey(aContact, new EbicsPrivKey(EbicsSecurityCode.X002, DateTime.UtcNow, TestUtil.RSA));
			EbicsOrderHPB aOrder = new EbicsOrderHPB();
			// The bank has no users file for UNKNOWN, so it starts from an empty user and
			// _CheckUser answers 091002 at the first missing key, before any signature check. The
			// medium holds just an X002 key for the AuthSignature.
			Assert.Equal(EbicsErrorClass.Fatal, aContact.Send(aOrder, aMedium));
			Assert.Equal("091002 EBICS_INVALID_USER_OR_USER_STATE", aOrder.TechnicalReturnCode.ToString());
			Assert.Null(aOrder.AuthenticationPubKey);
		}
	}
}
