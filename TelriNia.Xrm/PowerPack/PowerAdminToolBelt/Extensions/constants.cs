/*
 * Declares a class in this namespace that has no members.
 */
namespace TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions
{
    public class constants
    {
        
    }
}
