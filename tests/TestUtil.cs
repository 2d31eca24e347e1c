using System;
using System.IO;
using System.Reflection;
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

		public static string NewFolder()
		{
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
				MethodInfo aMain = Type.GetType("EbicsCmd.EbicsCmdMain, EbicsCmd").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
				return (int) aMain.Invoke(null, new object[] { vsArgs });
			}
			finally {
				Console.SetOut(aOut);
				Console.SetError(aErr);
				sOut = aOutWriter.ToString();
				sErr = aErrWriter.ToString();
			}
		}
	}
}
