namespace TelriNia.Xrm.PowerPack.Configuration
{
    /// <summary>
    /// Stand-in for the hidden-string lookup: the decoder and its table are not part of these
    /// sources, so a token is handed back as it is and the code runs with the token as the name.
    /// </summary>
    public static class Utility
    {
        public static string DecodeSign(string strToken)
        {
            return strToken;
        }
    }
}
