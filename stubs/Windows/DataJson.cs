// Stand-in for the Windows Runtime's Windows.Data.Json: values, objects and arrays that turn into
// text through global::System.Text.Json.
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Windows.Data.Json
{
    /// <summary>
    /// Only string values exist here; objects and arrays stringify by parsing each member's JSON
    /// text into a System.Text.Json node and writing the whole tree out.
    /// </summary>
    public interface IJsonValue
    {
        string Stringify();
    }

    public sealed class JsonValue : IJsonValue
    {
        private readonly string value;

        private JsonValue(string value) { this.value = value; }

        public static JsonValue CreateStringValue(string input) => new JsonValue(input);

        public string Stringify() => global::System.Text.Json.Nodes.JsonValue.Create(value)?.ToJsonString() ?? "null";
    }

    public sealed class JsonObject : Dictionary<string, IJsonValue>, IJsonValue
    {
        public void Add(KeyValuePair<string, IJsonValue> item) => Add(item.Key, item.Value);

        public string Stringify()
        {
            var node = new global::System.Text.Json.Nodes.JsonObject();
            foreach (var pair in this)
            {
                node[pair.Key] = JsonNode.Parse(pair.Value.Stringify());
            }
            return node.ToJsonString();
        }
    }

    public sealed class JsonArray : List<IJsonValue>, IJsonValue
    {
        public string Stringify()
        {
            var node = new global::System.Text.Json.Nodes.JsonArray();
            foreach (var item in this)
            {
                node.Add(JsonNode.Parse(item.Stringify()));
            }
            return node.ToJsonString();
        }
    }
}
