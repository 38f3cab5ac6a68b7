namespace TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions
{

    using TelriNia.Xrm.PowerPack.Configuration;

    /// <summary>
    /// Creates an extension to the cleanup extension.
    /// </summary>
    public class AdminToolbeltCleanupExtension : CleanupExtensionBase
    {
        /// <summary>
        /// Workflows to be excluded from the cleanup process.
        /// </summary>
        static readonly string[] ExcludedWorkflows = { Utility.DecodeSign("1a67e6298b554cf2af8f735bec234b35") };

        /// <summary>
        /// Processes to be excluded from the cleanup process.
        /// </summary>
        static readonly string[] ExcludedProcesses = { Utility.DecodeSign("805c0913422043f6887d01f60f8eaeee") };

        /// <summary>
        /// Creates an extension to the cleanup extension.
        /// </summary>
        public AdminToolbeltCleanupExtension()
            : base(ExcludedWorkflows, ExcludedProcesses)
        {
        }
    }
}
