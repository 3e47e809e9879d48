/*
 * Resolves a type by simple name from one fixed domain assembly and caches each hit in a static
 * dictionary shared by all callers. The assembly lookup runs before the cache check, so every call
 * rescans all assemblies and throws if that assembly is missing, even for names already cached.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;

namespace Core.RabbitMQBus.IocHelper
{
    public static class TypeNameProvider
    {
        /// <summary>
        /// 缓存，防止每次都查询
        /// </summary>
        private static readonly ConcurrentDictionary<string, Type> _dict = new ConcurrentDictionary<string, Type>();

        public static Type GetType(string typeName)
        {
            var assembly = RuntimeHelper.GetAssembly("Conference.Domain");
            
            if (assembly == null) throw new DllNotFoundException("the dll Conference.Domain not be found");

            if (_dict.TryGetValue(typeName, out var type))
            {
                return type;
            }

            // Takes the first match by simple name and ignores the namespace.
            var t = assembly.GetTypes().Where(e => e.Name == typeName).FirstOrDefault();

            if (t != null)
            {
                _dict.TryAdd(typeName, t);

                return t;
            }

            // Misses are not cached, so an unknown name is searched again on every call.
            return null;
        }
    }
}
