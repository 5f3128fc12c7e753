/*
 * JSON helpers on System.Text.Json with web defaults, which means camelCase names and
 * case-insensitive reading. The two option instances are cached so that every call reuses them.
 */
using System.Text.Json;

namespace net.xBei.Helper
{
    public static class JsonHelper
    {
        private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
        private static readonly JsonSerializerOptions IndentedOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

        public static string ToJson(this object obj, bool indented = false)
        {
            return JsonSerializer.Serialize(obj, indented ? IndentedOptions : Options);
        }

        public static T TryDeserialize<T>(string json)
        {
            // Failure collapses to default, so callers cannot tell a failed parse from a JSON
            // null.
            return TryDeserialize(json, out T result) ? result : default;
        }

        public static bool TryDeserialize<T>(string json, out T result)
        {
            // A null json string raises ArgumentNullException, which is an ArgumentException, so
            // it also ends in false rather than a throw.
            try
            {
                result = JsonSerializer.Deserialize<T>(json, Options);
                return true;
            }
            catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is NotSupportedException)
            {
                result = default;
                return false;
            }
        }
    }
}
