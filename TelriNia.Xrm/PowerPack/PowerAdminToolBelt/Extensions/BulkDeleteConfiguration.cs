/*
 * Groups the settings of one bulk delete rule as settable properties: an age limit with its unit,
 * an on/off switch, a run frequency and notification recipients.
 */
namespace TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions
{
    public class BulkDeleteConfiguration
    {
        public string RuleKey { get; set; }

        public string RuleName { get; set; }

        public int Duration { get; set; }

        public UnitOfDuration UnitOfDuration { get; set; } = UnitOfDuration.Months;

        public bool Enable { get; set; } = false;

        public bool SendEmailNotification { get; set; } = false;

        public JobRunFrequency Frequency { get; set; }

        /// <summary>
        /// Has no default, so it stays null until set.
        /// </summary>
        public System.Guid[] ToRecipients { get; set; }

        public System.Guid[] CCRecipients { get; set; }
    }
}
