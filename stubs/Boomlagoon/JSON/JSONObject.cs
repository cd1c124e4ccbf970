// Stand-in for the JSONObject class of the Boomlagoon JSON library, which no registry serves:
// only the members that the launcher calls; parsing and writing go to the framework's JavaScriptSerializer.
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace Boomlagoon.JSON
{
    public class JSONObject
    {
        private static readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
        private readonly Dictionary<string, object> values;

        private JSONObject(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public static JSONObject Parse(string text)
        {
            return new JSONObject(serializer.Deserialize<Dictionary<string, object>>(text));
        }

        public double GetNumber(string key)
        {
            return Convert.ToDouble(values[key]);
        }

        public string GetString(string key)
        {
            return (string)values[key];
        }

        public override string ToString()
        {
            return serializer.Serialize(values);
        }
    }
}
