/*
 * Static wrappers over Swifter.Json's JsonFormatter that convert objects to JSON text or bytes and
 * back.
 */
using Swifter.Json;
using System;
using System.Text;

namespace Core.RabbitMQBus.EventBus
{
    public class SwifterJsonSerializer : ISerializer
    {
        public static string SerializeObject(object value)
        {
            return JsonFormatter.SerializeObject(value);
        }
        public static byte[] SerializeObjectToByte(object value)
        {
            string compactedString = JsonFormatter.SerializeObject(value);
            // Encoding.Default is UTF-8 on .NET Core but the system ANSI code page on .NET
            // Framework, so readers must decode with the same encoding.
            return Encoding.Default.GetBytes(compactedString);
        }

        public static T DeserializeObject<T>(string value)
        {
            return JsonFormatter.DeserializeObject<T>(value);
        }

        public static object DeserializeObject(string value, Type type)
        {
            return JsonFormatter.DeserializeObject(value, type);
        }
    }
}
