// Stand-in for the Swifter.Json JSON library, which the package registry does not serve: only the
// calls SwifterJsonSerializer makes, handed on to System.Text.Json.
using System;
using System.Text.Json;

namespace Swifter.Json
{
    public static class JsonFormatter
    {
        public static string SerializeObject(object value)
        {
            return JsonSerializer.Serialize(value);
        }

        public static T DeserializeObject<T>(string text)
        {
            return JsonSerializer.Deserialize<T>(text);
        }

        public static object DeserializeObject(string text, Type type)
        {
            return JsonSerializer.Deserialize(text, type);
        }
    }
}
