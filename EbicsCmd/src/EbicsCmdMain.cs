/*
 * Command-line EBICS client that runs one upload or download order, or fakes it against a local
 * file. Main strips the "/debug" flag, checks that an action is followed by key/value pairs, and
 * hooks an assembly resolver that loads DLLs embedded as resources. It then passes the options
 * dictionary to _DoAction. _DoAction builds the order, gets date parameters from
 * _GetOrderParameters and the bank contact from _GetContact, and authenticates a security medium
 * before sending. Afterwards it writes downloaded data to disk and prints the return codes, and
 * the order's error class becomes the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using Galvira.EBICS;
using Galvira.EBICS.Admin;
using Galvira.EBICS.Win32;

namespace EbicsCmd
{
	class EbicsCmdMain
	{
		/// <summary>
		/// Returns the value from _DoAction, or -1 when the arguments are malformed or an exception
		/// escapes the action.
		/// </summary>
		static int Main(string[] vsArgs)
		{
			bool debugLog = false;
			List<string> sArgList = new List<string>();

			for (int i = 0; i < vsArgs.Length; i++)
			{
				// "/debug" may appear at any position and is removed before pairing, so the
				// remaining arguments keep their order.
				if (vsArgs[i] == "/debug") debugLog = true;
				else sArgList.Add(vsArgs[i]);
			}

			// After filtering, "download -ordertype STA" has three entries (odd, accepted), while
			// "download -ordertype" has two and shows the usage text.
			vsArgs = sArgList.ToArray();

			// Check parameters
			if (
				vsArgs.Length == 0 ||	// Needs at least one argument (the action)...
				(vsArgs.Length & 1) == 0)	// ...and the rest must be pairs
			{
				_Usage();
				return -1;
			}

			EbicsLicense.SetLicenseToken("YOUR_EBICS_LICENSE_TOKEN");

			// Dynamic assemly resolver
			ResolveEventHandler asmResolver = delegate (object sender, ResolveEventArgs e)
			{
				// Returning null tells the runtime this handler cannot supply the assembly.
				if (e.Name == null) return null;
				AssemblyName an = new AssemblyName(e.Name);
				// Only the simple name is used, so a request for "Foo, Version=..., Culture=..."
				// looks for the resource "Galvira.EmbeddedAssemblies.Foo.dll" whatever version is
				// asked for.
				string resource = "Galvira.EmbeddedAssemblies." + an.Name + ".dll";
				if (debugLog) Console.WriteLine("AssemblyResolver: Versuche Assembly " + e.Name + " aus den Resourcen zu laden (" + resource + ")");

				Stream streamResource = typeof(EbicsCmdMain).Assembly.GetManifestResourceStream(resource);

				if (streamResource != null)
				{
					// The whole resource is copied into memory because Assembly.Load here takes a
					// byte array.
					MemoryStream stream = new MemoryStream((int)streamResource.Length);
					streamResource.CopyTo(stream);
					Assembly a = Assembly.Load(stream.ToArray());
					if (a == null) System.Diagnostics.Trace.TraceWarning("ResolveAssembly: failed to load " + e.Name + " from resource stream");
					else if (debugLog) Console.WriteLine("AssemblyResolver: erfolgreich");
					return a;
				}
				else return null;
			};

			// AssemblyResolve only fires after normal probing fails, so embedded DLLs act as a
			// fallback for any load that happens after this point.
			AppDomain.CurrentDomain.AssemblyResolve += asmResolver;

			// Get action
			string sAction = vsArgs[0];

			// 1st argument from index 1...
			StringDictionary vsArgsDict = new StringDictionary();

			for (int i = 1; i < vsArgs.Length; i += 2)
			{
				string key = vsArgs[i];
				string val = vsArgs[i + 1];
				// StringDictionary stores keys in lower case, so "-PIN" and "-pin" count as the
				// same key, and a repeated key makes Add throw.
				vsArgsDict.Add(key, val);
			}

			// Perform action
			int iResult = -1;

			try
			{
				// When an exception is caught below, iResult stays -1.
				iResult = _DoAction(sAction, vsArgsDict);
			}
			catch (Exception ex)
			{
				Console.Error.WriteLine("Exception " + ex.Message + "!");
				Console.Error.WriteLine(ex.ToString());
			}

			// Waits for Enter before the process exits with the result code.
			Console.ReadLine();
			return iResult;
		}

		static void _Usage()
		{
			Assembly asm = Assembly.GetExecutingAssembly();
			// The usage text is an embedded UTF-8 resource and is written to standard error.
			Stream strmUsage = asm.GetManifestResourceStream("Galvira.EbicsCmdUsage.txt");
			StreamReader readerUsage = new StreamReader(strmUsage, Encoding.UTF8);
			string sUsage = readerUsage.ReadToEnd();
			readerUsage.Close();
			strmUsage.Close();
			Console.Error.WriteLine(sUsage);
		}

		static int _DoAction(string sAction, StringDictionary vsArgsDict)
		{
			// The StringDictionary indexer returns null for absent keys, so every option read here
			// is optional at this point.
			string sTraceFile = vsArgsDict["-trace"];
			string sPin = vsArgsDict["-pin"];

			string sOrderType = vsArgsDict["-ordertype"];
			string sOrderAttribute = vsArgsDict["-orderattribute"];
			string sOrderData = vsArgsDict["-orderdata"];
			string sConXml = vsArgsDict["-conxml"];
			string sFake = vsArgsDict["-fakefile"];

			// The two data options are mutually exclusive because both name the input for uploads
			// and the output for downloads.
			if (sOrderData != null && sConXml != null)
			{
				Console.Error.WriteLine(
					"Es darf nur -orderdata oder -conxml angegeben werden, aber nicht beide!"
				);
				return -1;
			}

			// Create order
			EbicsOrder order = new EbicsOrder();

			switch (sAction)
			{
				// Each action sets a default order attribute, which -orderattribute replaces
				// further down.
				case "upload":
					order.Upload = true;
					order.OrderAttribute = "OZHNN";
					break;
				case "download":
					order.Upload = false;
					order.OrderAttribute = "DZHNN";
					break;
				default:
					Console.Error.WriteLine("Unbekannte Aktion!");
					return -1;
			}

			order.OrderType = sOrderType;
			if (sOrderAttribute != null)
			{
				order.OrderAttribute = sOrderAttribute;
			}

			order.OrderParams = _GetOrderParameters(vsArgsDict);

			if (order.Upload)
			{
				// Read order data from file
				if (sOrderData != null)
				{
					// -orderdata is sent unchanged, while -conxml takes a semicolon-separated
					// list, so "a.xml;b.xml" becomes a container with two messages.
					order.OrderData = new EbicsDataBuffer(File.ReadAllBytes(sOrderData));
				}
				else if (sConXml != null)
				{
					// Zusammengefügte Nachricht bilden
					EbicsXmlContainer xmlcon = new EbicsXmlContainer(null, null);
					foreach (string sFile in sConXml.Split(';'))
					{
						EbicsDataBuffer buf = new EbicsDataBuffer(File.ReadAllBytes(sFile));
						xmlcon.AddMessage(buf, null, null);
					}
					order.OrderData = xmlcon.ToBuffer(EbicsVersion.H000);
				}
			}


			EbicsErrorClass iResult = EbicsErrorClass.Undefined;

			// With -fakefile nothing is sent: an upload writes its data to that file, a download
			// takes its data from it, and the result is forced to NoError.
			if (sFake != null)
			{
				// Nicht senden, Ergebnis vortäuschen
				if (order.Upload)
				{
					// Daten in Datei schreiben
					File.WriteAllBytes(sFake, order.OrderData.ToArray());
				}
				else
				{
					// Daten aus Datei lesen
					order.OrderData = new EbicsDataBuffer(File.ReadAllBytes(sFake));
				}
				// Erfolg vortäuschen:
				iResult = EbicsErrorClass.NoError;
			}
			else
			{
				// Attach trace listener
				System.Diagnostics.TextWriterTraceListener listener = null;

				// Attach trace file
				if (sTraceFile != null)
				{
					// The trace level is raised only when it is Off, so a level that is already
					// configured is kept.
					if (EbicsUtil.TraceSwitch.Level == System.Diagnostics.TraceLevel.Off)
						EbicsUtil.TraceSwitch.Level = System.Diagnostics.TraceLevel.Verbose;

					listener = new System.Diagnostics.TextWriterTraceListener(sTraceFile);
					System.Diagnostics.Trace.Listeners.Add(listener);
				}

				try
				{
					// Create contact
					EbicsContact contact = _GetContact(vsArgsDict);
					// _GetContact has already printed the reason.
					if (contact == null)
					{
						return -1;
					}

					// Create security medium (sm)
					IEbicsSecurityMedium sm = contact.CreateSecurityMedium();

					// Every early return below calls sm.Release first, so the medium is not left
					// open.
					if (!sm.Select(contact.SecurityMediumID))
					{
						Console.Error.WriteLine(
							"Sicherheitsmedium nicht gefunden: " + EbicsSecurityMediumError.GetErrorText(
								contact.SecurityMediumType,
								contact.SecurityMediumID,
								sm.LastError
							)
						);
						sm.Release();
						return -1;
					}

					bool bAuthOk;

					// Without -pin, the PIN has to be typed on the reader itself, which needs a
					// medium that reports IsClass2.
					if (sPin == null)
					{
						// PIN secure input
						IEbicsSecurityMediumClass2 smClass2 = sm as IEbicsSecurityMediumClass2;
						if (smClass2 == null || !smClass2.IsClass2)
						{
							Console.Error.WriteLine("Sichere PIN-Eingabe nicht möglich!");
							sm.Release();
							return -1;
						}
						Console.Error.WriteLine("Bitte geben Sie jetzt die PIN am Chipkartenleser ein.");
						bAuthOk = smClass2.AuthenticateSecure();
					}
					else
					{
						bAuthOk = sm.Authenticate(sPin);
					}

					if (!bAuthOk)
					{
						Console.Error.WriteLine(
							"PIN-Fehler: " + EbicsSecurityMediumError.GetErrorText(
								contact.SecurityMediumType,
								contact.SecurityMediumID,
								sm.LastError
							)
						);
						sm.Release();
						return -1;
					}

					// Send order
					try
					{
						// The returned error class becomes the exit code, and the finally block
						// releases the medium even if Send throws.
						iResult = contact.Send(order, sm, new EbicsTransport());
					}
					finally
					{
						sm.Release();
					}
				}
				finally
				{
					// Detach trace file
					if (listener != null)
					{
						// Flushing before removal makes sure buffered trace lines reach the file
						// before the listener is closed.
						System.Diagnostics.Trace.Flush();
						// Detach listener
						System.Diagnostics.Trace.Listeners.Remove(listener);
						listener.Flush();
						listener.Close();
						listener = null;
					}
				}
			}

			// Write order data to file
			if (!order.Upload && order.OrderData != null && order.OrderData.Length > 0)
			{
				// Receipt data returned
				EbicsDataBuffer buf = order.OrderData;
				// For downloads, -orderdata names the output file, while -conxml names a base file
				// whose container is split into one file per message.
				if (sOrderData != null)
				{
					File.WriteAllBytes(sOrderData, buf.ToArray());
				}
				else if (sConXml != null)
				{
					// Message container XML, containing multiple XML messages in one file
					EbicsXmlContainer xmlcon = new EbicsXmlContainer(null, null);

					xmlcon.FromBuffer(buf, EbicsVersion.H000);

					// Datei in Einzelteile aufspalten (sConXml ist der Dateiname)
					string sBaseName = Path.ChangeExtension(sConXml, null);
					// For example, "out.xml" produces "out-1.xml", "out-2.xml" and so on, numbered
					// in container order.
					string sExt = Path.GetExtension(sConXml);
					int iNum = 1;
					foreach (EbicsXmlContainerMessage msg in xmlcon)
					{
						string s = sBaseName + "-" + iNum.ToString() + sExt;
						using (FileStream fs = File.Create(s))
						{
							XmlDocument doc = new XmlDocument();
							// The message node belongs to another document, so it has to be
							// imported before it can be appended to the new one.
							XmlNode node = doc.ImportNode(msg.Document, true);
							doc.AppendChild(node);
							EbicsUtil.XmlToStream(doc, fs);
							fs.Close();
						}
						iNum++;
					}
				}
			}

			if (order.TechnicalReturnCode != null)
			{
				// A success code of "000000" is hidden when a business code follows, and any other
				// technical code is always shown.
				if (order.TechnicalReturnCode.ReturnCode != "000000" || order.BusinessReturnCode == null)
				{
					Console.WriteLine(order.TechnicalReturnCode.ToString());
				}

			}
			if (order.BusinessReturnCode != null)
			{
				Console.WriteLine(order.BusinessReturnCode.ToString());
			}

			// The exit code is the numeric value of the error class, and a faked run yields
			// NoError.
			return (int)iResult;
		}

		/// <summary>
		/// Returns null after printing a message when no contact can be found; -contactfile takes
		/// precedence over -contactname.
		/// </summary>
		static EbicsContact _GetContact(StringDictionary vsArgsDict)
		{
			EbicsContact contact = null;

			// Get contact
			string sContactFile = vsArgsDict["-contactfile"];
			string sContactName = vsArgsDict["-contactname"];

			if (sContactFile != null)
			{
				if (!File.Exists(sContactFile))
				{
					Console.Error.WriteLine("Datei {0} nicht gefunden!", sContactFile);
					return null;
				}

				contact = new EbicsContact();
				// The contact file is read with EbicsVersion.H000, the same version used for the
				// XML containers.
				contact.Load(sContactFile, EbicsVersion.H000);
			}
			else if (sContactName != null)
			{
				contact = EbicsAdmin.DefaultFolder.Find(sContactName);
				if (contact == null)
				{
					Console.Error.WriteLine("Bankzugang {0} nicht gefunden!", sContactName);
					return null;
				}
			}
			else
			{
				Console.Error.WriteLine("Bankzugang nicht spezifiziert!");
				return null;
			}

			return contact;
		}

		static EbicsElement _GetOrderParameters(StringDictionary vsArgsDict)
		{
			string sFromDate = vsArgsDict["-fromdate"];
			string sToDate = vsArgsDict["-todate"];

			EbicsStandardOrderParams op = new EbicsStandardOrderParams();

			if (sFromDate != null || sToDate != null)
			{
				EbicsDateRange range = new EbicsDateRange();
				// A missing bound falls back to a default: with only -fromdate the end is today,
				// and with only -todate the start is 30 days before today, not 30 days before that
				// date.
				range.DateRangeStart = DateTime.Today.AddDays(-30d);
				range.DateRangeEnd = DateTime.Today;
				// Dates must be in yyyy-MM-dd format, otherwise XmlConvert throws and the
				// exception is caught in Main.
				if (sFromDate != null) range.DateRangeStart = XmlConvert.ToDateTime(sFromDate, "yyyy-MM-dd");
				if (sToDate != null) range.DateRangeEnd = XmlConvert.ToDateTime(sToDate, "yyyy-MM-dd");
				op.DateRange = range;
			}

			// When no dates are given, the result is an empty parameter object, not null.
			return op;
		}
	}
}
