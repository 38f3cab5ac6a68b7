/*
 * Declares a contract to obtain a license key string and to store one.
 */
namespace TelriNia.Xrm.PowerPack.Registration
{
    public interface IGetLicenseKeyFromCloud
    {
        string CloudCallGetLicenseKey();

        void SaveLicenseKey(string strKey);
    }
}
