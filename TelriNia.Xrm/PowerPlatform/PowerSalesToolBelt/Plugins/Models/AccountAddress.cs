namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Models
{
    using System;

    /// <summary>
    /// Class represents detail of account address. 
    /// </summary>
    public class AccountAddress
    {
        /// <summary>
        /// Identification of account.
        /// </summary>
        public Guid accountid { get; set; } = Guid.Empty;

        /// <summary>
        /// Account address1_latitude.
        /// </summary>
        public double address1_latitude { get; set; }

        /// <summary>
        /// Account address1_longitude
        /// </summary>
        public double address1_longitude { get; set; }

        /// <summary>
        /// Encoded full address for location. 
        /// </summary>
        public string fulladdress { get; set; } = string.Empty;

        /// <summary>
        /// Name of account.
        /// </summary>
        public string name { get; set; } = string.Empty;

        /// <summary>
        /// Account phone number. 
        /// </summary>
        public string telephone1 { get; set; } = string.Empty;

        /// <summary>
        /// Index of account location in response collection. 
        /// </summary>
        public int index { get; set; } = 0;

        /// <summary>
        /// Index of account location after optimization. 
        /// </summary>
        public int optimizedIndex { get; set; } = 0;
    }
}
