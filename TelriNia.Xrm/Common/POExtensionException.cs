using System;

namespace TelriNia.Xrm.Common
{
	/// <summary>
	/// Raised by an extension for a request it does not know how to handle.
	/// </summary>
	public class POExtensionException : Exception
	{
		public POExtensionException(string strMessage) : base(strMessage) { }
	}
}
