namespace TelriNia.Xrm.PowerPlatform.PowerSalesToolBelt.Plugins.Helpers
{
    using System;
    using System.IO;
    using System.Runtime.Serialization.Json;
    using System.Text;

    /// <summary>
    /// Class holdes the json serialization function used through the plugin.
    /// </summary>
    public static class JSONSerialization
    {
        /// <summary>
        /// Function serialize the .NET type object into json. 
        /// </summary>
        /// <typeparam name="T">Type of object.</typeparam>
        /// <param name="t">Object to be serialized into json string.</param>
        /// <returns>Return the json string of serialized object.</returns>
        public static string JsonSerializer<T>(T t)
        {
            // Dates are written with this fixed pattern, which has no time zone part. A value of
            // 2020-05-01 13:45:00 becomes "2020-05-01T13:45:00".
            var jsonSerializer = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings { DateTimeFormat = new System.Runtime.Serialization.DateTimeFormat("yyyy-MM-dd'T'HH:mm:ss") });
            var ms = new MemoryStream();
            jsonSerializer.WriteObject(ms, t);
            // The serializer writes UTF-8 bytes, so they are decoded with the same encoding.
            var jsonString = Encoding.UTF8.GetString(ms.ToArray());
            ms.Close();
            return jsonString;
        }

        /// <summary>
        /// Function to deSerialize the json string into .net object.
        /// </summary>
        /// <typeparam name="T">Type of object into which string would be serialized, can be any type</typeparam>
        /// <param name="input">Input string which needs deserialization</param>
        /// <returns>Returns the .net core type object</returns>
        public static T DeSerializeJson<T>(string input)
        {
            // Any failure, whether malformed JSON, a type mismatch or a null input, ends up in the
            // catch below.
            try
            {
                var obj = new DataContractJsonSerializer(typeof(T), new DataContractJsonSerializerSettings
                {
                    DateTimeFormat = new System.Runtime.Serialization.DateTimeFormat("yyyy-MM-dd'T'HH:mm:ss")
                });

                // Input is encoded as UTF-8, which the serializer reads, so non-ASCII characters
                // are kept.
                var ms = new MemoryStream(Encoding.UTF8.GetBytes(input));
                return (T)obj.ReadObject(ms);
            }
            catch
            {
                // Callers get null for reference types, or zero values for value types, instead of
                // an exception. They must check the result rather than rely on a throw.
                return default(T);
            }
        }
    }
}
