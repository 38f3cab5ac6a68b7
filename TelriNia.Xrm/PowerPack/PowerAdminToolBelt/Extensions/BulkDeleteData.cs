/*
 * Maps a BulkDeleteData XML element through XmlSerializer attributes, and each child element is
 * read and written as plain text.
 */
using System.Xml.Serialization;

namespace TelriNia.Xrm.PowerPack.PowerAdminToolBelt.Extensions
{
    [XmlRoot(ElementName = "BulkDeleteData")]
    public class BulkDeleteData
    {
        [XmlElement(ElementName = "QuerySet")]
        public string QuerySet { get; set; }
        /// <summary>
        /// It is held as a string, unlike the bool in BulkDeleteConfiguration, so the XML text is
        /// not parsed into a bool here.
        /// </summary>
        [XmlElement(ElementName = "SendEmailNotification")]
        public string SendEmailNotification { get; set; }
        [XmlElement(ElementName = "ToRecipients")]
        public string ToRecipients { get; set; }
        [XmlElement(ElementName = "CCRecipients")]
        public string CCRecipients { get; set; }
    }
}
