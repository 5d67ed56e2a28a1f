using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace SwAssistant.AddIn
{
    /// <summary>
    /// Wire-format serializer on System.Web.Script.Serialization — part of the .NET Framework
    /// itself, so it cannot go missing.
    ///
    /// RecursionLimit and MaxJsonLength are raised so that deeply nested and large replies
    /// serialize instead of throwing.
    /// </summary>
    internal static class Json
    {
        private static JavaScriptSerializer Create()
        {
            // A new serializer per call. The library defaults, 2,097,152 characters and depth 100,
            // would make large or deep replies throw.
            return new JavaScriptSerializer
            {
                MaxJsonLength = Int32.MaxValue,
                RecursionLimit = 256
            };
        }

        public static string Serialize(object value) { return Create().Serialize(value); }

        public static Dictionary<string, object> ParseObject(string json)
        {
            // Blank input gives an empty map. JSON that is not an object makes Deserialize throw.
            if (String.IsNullOrWhiteSpace(json)) return new Dictionary<string, object>();
            return Create().Deserialize<Dictionary<string, object>>(json);
        }

        public static T Deserialize<T>(string json) { return Create().Deserialize<T>(json); }
    }
}
