// A stand-in for the SimpleJSON library, with only the members the launcher calls.
// The parsing is handed on to Newtonsoft.Json.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SimpleJSON
{
    public static class JSON
    {
        public static JSONNode Parse(string text)
        {
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            return new JSONNode(JsonConvert.DeserializeObject<JToken>(text, settings));
        }
    }

    public class JSONNode
    {
        // null for a key that is absent
        private readonly JToken token;

        public JSONNode(JToken token)
        {
            this.token = token;
        }

        private bool isNull
        {
            get
            {
                return token == null || token.Type == JTokenType.Null;
            }
        }

        public JSONNode this[string key]
        {
            get
            {
                var obj = token as JObject;
                return new JSONNode(obj == null ? null : obj[key]);
            }
        }

        /// <summary>
        /// The conversion to string is explicit here, whereas SimpleJSON declares it implicit, so
        /// callers must cast.
        /// </summary>
        public static explicit operator string(JSONNode node)
        {
            return ReferenceEquals(node, null) ? null : (string)node.token;
        }

        public static bool operator ==(JSONNode node, object other)
        {
            if (ReferenceEquals(node, null) || node.isNull)
                return other == null;

            return other is bool && node.token.Type == JTokenType.Boolean && (bool)node.token == (bool)other;
        }

        public static bool operator !=(JSONNode node, object other)
        {
            return !(node == other);
        }

        public override bool Equals(object other)
        {
            return this == other;
        }

        public override int GetHashCode()
        {
            return isNull ? 0 : token.GetHashCode();
        }
    }
}
