using System.Resources;

namespace TelriNia.Xrm.Common
{
	/// <summary>
	/// Reads the extensions' messages from the Localisation resource file.
	/// </summary>
	public static class Localisation
	{
		private static readonly ResourceManager s_resources = new ResourceManager("TelriNia.Xrm.Common.Localisation", typeof(Localisation).Assembly);

		public static string GetResourceString(string strName)
		{
			return s_resources.GetString(strName);
		}
	}
}
