using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace Galvira.EBICS.Tests
{
	[CollectionDefinition("Bank")]
	public class BankCollection : ICollectionFixture<Bank>
	{
	}

	/// <summary>
	/// EbicsBank started on a free loopback port with a new folder, for every test that needs it.
	/// </summary>
	public class Bank : IDisposable
	{
		public string Folder = TestUtil.NewFolder();
		public string URL;
		private Process m_aProcess;

		public Bank()
		{
			TcpListener aListener = new TcpListener(IPAddress.Loopback, 0);
			aListener.Start();
			URL = "http://127.0.0.1:" + ((IPEndPoint) aListener.LocalEndpoint).Port + "/ebics/";
			aListener.Stop();
			m_aProcess = Start("EbicsBank.exe", Folder + " " + URL + " EBICSBANK");
			m_aProcess.StandardOutput.ReadLine();
		}

		public static Process Start(string sProgram, string sArgs)
		{
			ProcessStartInfo aStart = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sProgram) + " " + sArgs);
			aStart.UseShellExecute = false;
			aStart.RedirectStandardOutput = true;
			aStart.RedirectStandardInput = true;
			return Process.Start(aStart);
		}

		/// <summary>
		/// A copy of example/contact.xml for this user and these versions ("H003 A005 X002 E002"),
		/// pointing at this bank.
		/// </summary>
		public string NewContact(string sUserID, string sVersions)
		{
			string[] vsVersions = sVersions.Split(' ');
			string sXml = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "contact.xml"))
				.Replace("H003", vsVersions[0]).Replace("A005", vsVersions[1]).Replace("X002", vsVersions[2]).Replace("E002", vsVersions[3])
				.Replace("USER1", sUserID).Replace("Example Bank", sUserID).Replace("keys.dat", Path.Combine(Folder, sUserID + ".dat"))
				.Replace("http://127.0.0.1:18015/ebics/", URL);
			string sFile = Path.Combine(Folder, sUserID + ".xml");
			File.WriteAllText(sFile, Regex.Replace(sXml, "<ContactGuid>.*</ContactGuid>", "<ContactGuid>" + Guid.NewGuid() + "</ContactGuid>"));
			return sFile;
		}

		/// <summary>
		/// Run the example on a new contact; returns its contact file.
		/// </summary>
		public string SetUp(string sUserID, string sVersions, out string sOut)
		{
			string sFile = NewContact(sUserID, sVersions);
			Process aSetup = Start("EbicsSetup.exe", sFile + " secret");
			sOut = aSetup.StandardOutput.ReadToEnd();
			aSetup.WaitForExit();
			return sFile;
		}

		private string m_sContact;

		/// <summary>
		/// The contact file of USER1 (A005, X002, E002), set up once by the example.
		/// </summary>
		public string Contact {
			get {
				string sOut;
				if (m_sContact == null) m_sContact = SetUp("USER1", "H003 A005 X002 E002", out sOut);
				return m_sContact;
			}
		}

		public void Dispose()
		{
			m_aProcess.Kill();
		}
	}
}
