using System;
using Galvira.EBICS;
using Galvira.EBICS.Admin;

namespace EbicsSetup
{
	/// <summary>
	/// The example: makes a user known to the bank. It loads the contact file, opens or creates
	/// its key medium, sends INI and HIA, fetches the bank's keys with HPB, saves them with the
	/// contact and adds the contact to the default contact folder.
	///   mono EbicsSetup.exe &lt;contact file&gt; &lt;password&gt;
	/// </summary>
	class EbicsSetup
	{
		static int Main(string[] vsArgs)
		{
			if (vsArgs.Length != 2) {
				Console.Error.WriteLine("EbicsSetup <contact file> <password>");
				return 1;
			}
			EbicsContact aContact = new EbicsContact();
			aContact.Load(vsArgs[0], EbicsVersion.H003);

			IEbicsSecurityMedium aMedium = aContact.CreateSecurityMedium();
			if (!aMedium.Select(aContact.SecurityMediumID) && aMedium.LastError == EbicsSecurityMediumErrorCode.NotFound) {
				((EbicsSecurityMediumFile) aMedium).Create(aContact.SecurityMediumID, vsArgs[1]);
			}
			else if (aMedium.State != EbicsSecurityMediumState.Selected || !aMedium.Authenticate(vsArgs[1])) {
				Console.Error.WriteLine(EbicsSecurityMediumError.GetErrorText(aContact.SecurityMediumType, aContact.SecurityMediumID, aMedium.LastError));
				return 1;
			}

			EbicsOrder aINI = aContact.SendUserKey(aMedium);
			Console.WriteLine("INI " + aINI.TechnicalReturnCode + ", " + aINI.BusinessReturnCode);
			EbicsOrder aHIA = aContact.SendSystemKeys(aMedium);
			Console.WriteLine("HIA " + aHIA.TechnicalReturnCode + ", " + aHIA.BusinessReturnCode);
			EbicsOrderHPB aHPB = aContact.DownloadBankKeys(aMedium);
			Console.WriteLine("HPB " + aHPB.TechnicalReturnCode + ", " + aHPB.BusinessReturnCode);
			aMedium.Release();
			if (!aHPB.Success) return 1;

			aContact.BankAuthenticationPubKey = aHPB.AuthenticationPubKey;
			aContact.BankEncryptionPubKey = aHPB.EncryptionPubKey;
			Console.WriteLine("Bank authentication key " + Convert.ToBase64String(aContact.BankAuthenticationPubKey.Digest));
			Console.WriteLine("Bank encryption key " + Convert.ToBase64String(aContact.BankEncryptionPubKey.Digest));
			aContact.Save(vsArgs[0], EbicsVersion.H003);
			EbicsAdmin.DefaultFolder.Add(aContact);
			return 0;
		}
	}
}
