/*
 * Holds the logical names of the configuration entity, its name and value columns, the setting
 * names, and shared helpers. RetrieveSettings runs one query for a list of setting names, and
 * RetrieveSettingValues flattens that result into a name-to-value dictionary. GetValue reads an
 * attribute from a target entity or from its image, and the two JSON methods wrap
 * DataContractJsonSerializer.
 */
namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolbelt.Extensions
{
    
    
    internal class ConfigurationConstants
    {
        
        public const string Prefix = "POSTB";
        
        public const string SchemaName = "postb_powersalestoolbeltconfiguration";
        
        public const string Name = "postb_name";
        
        public const string Value = "postb_value";
        
        public const string License = "License";
        
        public const string BingMapsKey = "BingMapsKey";
        
        public const string CRM_Url = "CRM_Url";
        
        #region Public Methods

        /// <summary>
        /// All names go into a single In condition, so one request returns every matching record,
        /// and a name with no record is simply absent from the result. The filter column is the
        /// same global::A.StringTable entry that RetrieveSettingValues later reads as each record's
        /// name.
        /// </summary>
        public static System.Collections.Generic.IEnumerable<Microsoft.Xrm.Sdk.Entity> RetrieveSettings(Microsoft.Xrm.Sdk.IOrganizationService service, params string[] settingNames)
        {
            Microsoft.Xrm.Sdk.Query.QueryExpression expression = new Microsoft.Xrm.Sdk.Query.QueryExpression();
            expression.ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet(new string[] {
                        global::A.StringTable.GetString(10614),
                        global::A.StringTable.GetString(10723)});
            expression.Criteria.FilterOperator = Microsoft.Xrm.Sdk.Query.LogicalOperator.And;
            object[] values = settingNames;
            expression.Criteria.Conditions.Add(new Microsoft.Xrm.Sdk.Query.ConditionExpression(global::A.StringTable.GetString(10614), Microsoft.Xrm.Sdk.Query.ConditionOperator.In, values));
            expression.EntityName = global::A.StringTable.GetString(10648);
            // NoLock lets the read go ahead without waiting on locks held by other transactions.
            expression.NoLock = true;
            // Ascending order makes the result stable. That order decides which duplicate wins in
            // callers that overwrite by name.
            expression.Orders.Add(new Microsoft.Xrm.Sdk.Query.OrderExpression(global::A.StringTable.GetString(5747), Microsoft.Xrm.Sdk.Query.OrderType.Ascending));
            return service.RetrieveMultiple(expression).Entities;
        }

        public static System.Collections.Generic.Dictionary<string, string> RetrieveSettingValues(Microsoft.Xrm.Sdk.IOrganizationService service, params string[] settingNames)
        {
            System.Collections.Generic.Dictionary<string, string> settings = new System.Collections.Generic.Dictionary<string, string>();
            System.Collections.Generic.IEnumerable<Microsoft.Xrm.Sdk.Entity> records = RetrieveSettings(service, settingNames);
            using (System.Collections.Generic.IEnumerator<Microsoft.Xrm.Sdk.Entity> enumerator = records.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    Microsoft.Xrm.Sdk.Entity record = enumerator.Current;
                    string name = record.GetAttributeValue<string>(global::A.StringTable.GetString(10614));
                    string value = record.GetAttributeValue<string>(global::A.StringTable.GetString(10723));
                    // The indexer is used instead of Add, so a repeated name overwrites instead of
                    // throwing, and the last record in sort order wins. A null name throws.
                    settings[name] = value;
                }
            }
            return settings;
        }

        /// <summary>
        /// The target wins whenever it contains the attribute, even when that value is null; for
        /// example, a target holding null returns default(T) without looking at the image. The
        /// image may be null, but the target may not.
        /// </summary>
        public static T GetValue<T>(string attributeName, Microsoft.Xrm.Sdk.Entity target, Microsoft.Xrm.Sdk.Entity image)
        {
            T result = default(T);
            if (target.Contains(attributeName))
            {
                result = target.GetAttributeValue<T>(attributeName);
            }
            else
            {
                if (image != null && image.Contains(attributeName))
                {
                    result = image.GetAttributeValue<T>(attributeName);
                }
            }
            return result;
        }

        public static string SerializeJson<T>(T value)
        {
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream())
            {
                // The serializer uses the runtime type, so subclass members are written and a null
                // value throws.
                System.Runtime.Serialization.Json.DataContractJsonSerializer serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(value.GetType());
                serializer.WriteObject(stream, value);
                // Rewind so that ReadToEnd reads from the start of the written JSON.
                stream.Position = 0;
                System.IO.StreamReader reader = new System.IO.StreamReader(stream);
                try
                {
                    return reader.ReadToEnd();
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Dispose();
                    }
                }
            }
        }

        public static T DeserializeJson<T>(string json)
        {
            T result;
            // The string is encoded as UTF-16 bytes, and the JSON reader detects that encoding
            // itself. A null json throws from GetBytes, and malformed JSON throws from ReadObject.
            System.IO.MemoryStream stream = new System.IO.MemoryStream(System.Text.Encoding.Unicode.GetBytes(json));
            try
            {
                System.Runtime.Serialization.Json.DataContractJsonSerializer serializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(T));
                result = (T)serializer.ReadObject(stream);
            }
            finally
            {
                if (stream != null)
                {
                    stream.Dispose();
                }
            }
            return result;
        }
        #endregion
    }
}
