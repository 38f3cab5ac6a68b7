namespace TelriNia.Xrm.PowerPack.Registration
{
    /// <summary>
    /// Where the licence key record lives: the entity, its name and value fields, and the name the
    /// record is stored under.
    /// </summary>
    public class ConfigEntityInfo
    {
        public string EntityName { get; set; }

        public string NameField { get; set; }

        public string ValueField { get; set; }

        public string NameFieldValue { get; set; }
    }
}
