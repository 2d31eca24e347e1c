/*
 * Exception for EBICS failures such as bad XML; its internal constructors keep creation within
 * this library.
 */
using System;

namespace Galvira.EBICS
{
	public class EbicsException : Exception
	{
		internal EbicsException() : base()
		{
		}

		internal EbicsException(string sMessage) : base(sMessage)
		{
		}

		internal EbicsException(string sMessage, Exception xInner) : base(sMessage, xInner)
		{
		}
	}
}
