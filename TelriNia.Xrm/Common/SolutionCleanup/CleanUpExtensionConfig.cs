/*
 * Holds six string settings as settable properties with no logic, defaults or checks; each value
 * stays null until assigned.
 */
namespace TelriNia.Xrm.Common.SolutionCleanup
{
    public class CleanUpExtensionConfig
    {
        public string powerPackName { get; set; }
        public string entityName { get; set; }
        public string entityIdField { get; set; }
        public string nameField { get; set; }
        public string valueField { get; set; }
        public string cleanupExtensionMessage { get; set; }
    }
}
