using System;
using System.Text;

namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// A licence key is base64 text: eight bytes of the expiration date (DateTime.ToBinary) followed
    /// by the signature over the matching LicenseInfo.
    /// </summary>
    public class LicenseKey
    {
        public LicenseKey(string strLicenseKey)
        {
            byte[] abytKey;
            try
            {
                abytKey = Convert.FromBase64String(strLicenseKey);
            }
            catch (FormatException)
            {
                abytKey = new byte[0];
            }
            if (abytKey.Length <= sizeof(long))
            {
                throw new Exception("License key is malformed.");
            }
            ExpirationDate = DateTime.FromBinary(BitConverter.ToInt64(abytKey, 0));
            Signature = new byte[abytKey.Length - sizeof(long)];
            Array.Copy(abytKey, sizeof(long), Signature, 0, Signature.Length);
        }

        public DateTime ExpirationDate { get; private set; }

        public byte[] Signature { get; private set; }
    }

    /// <summary>
    /// The registration values a licence key's signature covers.
    /// </summary>
    public class LicenseInfo
    {
        public Guid OrgId { get; set; }

        public string OrgUniqueName { get; set; }

        public string FeatureCode { get; set; }

        public DateTime ExpirationDate { get; set; }

        public byte[] ToByteArray()
        {
            return Encoding.UTF8.GetBytes(string.Join("|", OrgId.ToString("D"), OrgUniqueName, FeatureCode, ExpirationDate.ToBinary()));
        }
    }
}
