/*
 * Provides shared helpers for the EBICS tests: one lazily generated RSA key, contacts with fixed
 * host, partner and user IDs, fresh temporary folders, and an in-process run of the command-line
 * tool with captured output. The static constructor points XDG_CONFIG_HOME at a new folder before
 * any helper runs. Parallel test runs are disabled because RunCmd swaps the process-wide Console
 * streams.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galvira.EBICS.Tests
{
	static class TestUtil
	{
		static TestUtil()
		{
			// The default contact folder lives below XDG_CONFIG_HOME under Mono.
			Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewFolder());
		}

		private static RSA g_aRSA;

		/// <summary>
		/// One RSA key for every test that needs a key but not a particular one.
		/// </summary>
		public static RSA RSA {
			get {
				// The 2048-bit key is generated on first access and reused afterwards.
				if (g_aRSA == null) g_aRSA = EbicsPrivKey.Generate(EbicsSecurityCode.A005, 2048).RSA;
				return g_aRSA;
			}
		}

		public static EbicsContact NewContact(EbicsSecurityMediumType nType, string sSecurityMediumID)
		{
			EbicsContact aContact = new EbicsContact();
			aContact.HostID = "EBICSBANK";
			aContact.PartnerID = "PARTNER1";
			aContact.UserID = "USER1";
			aContact.SignatureVersion = EbicsSecurityCode.A005;
			aContact.AuthenticationVersion = EbicsSecurityCode.X002;
			aContact.EncryptionVersion = EbicsSecurityCode.E002;
			aContact.SecurityMediumType = nType;
			aContact.SecurityMediumID = sSecurityMediumID;
			return aContact;
		}

		public static string NewFolder()
		{
			// The Guid in "N" format is 32 hex digits without hyphens, so each call gets a
			// distinct folder.
			string sPath = Path.Combine(Path.GetTempPath(), "ebicstest-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(sPath);
			return sPath;
		}

		/// <summary>
		/// Runs EbicsCmd's Main with sInput as standard input; returns the exit code.
		/// </summary>
		public static int RunCmd(string sInput, out string sOut, out string sErr, params string[] vsArgs)
		{
			TextWriter aOut = Console.Out, aErr = Console.Error;
			StringWriter aOutWriter = new StringWriter(), aErrWriter = new StringWriter();
			Console.SetIn(new StringReader(sInput));
			Console.SetOut(aOutWriter);
			Console.SetError(aErrWriter);
			try {
				// Main is not public, so it is found by reflection; anything it throws arrives
				// wrapped in TargetInvocationException.
				MethodInfo aMain = Type.GetType("EbicsCmd.EbicsCmdMain, EbicsCmd").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
				return (int) aMain.Invoke(null, new object[] { vsArgs });
			}
			finally {
				Console.SetOut(aOut);
				Console.SetError(aErr);
				// Read in finally, so sOut and sErr are set even when Main throws.
				sOut = aOutWriter.ToString();
				sErr = aErrWriter.ToString();
			}
		}
	}
}
