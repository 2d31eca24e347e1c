using System;

namespace Galvira.EBICS
{
	public class EbicsVersionConverter
	{
		public static string ToString(EbicsVersion nVersion)
		{
			return nVersion.ToString();
		}

		public static EbicsVersion FromString(string sVersion)
		{
			// The name check is case-sensitive, so "h003" is refused, and so are null and unknown
			// names.
			if (sVersion == null || !Enum.IsDefined(typeof(EbicsVersion), sVersion))
				throw new EbicsException("Unknown EBICS version " + sVersion);
			return (EbicsVersion) Enum.Parse(typeof(EbicsVersion), sVersion);
		}

		public static string GetEbicsNamespace(EbicsVersion nVersion)
		{
			return "http://www.ebics.org/" + ToString(nVersion);
		}
	}
}
