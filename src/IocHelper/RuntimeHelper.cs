/*
 * Finds assemblies and types by reflection from the application's dependency context.
 * GetAllAssemblies loads every compile library that is neither serviceable nor a package, and the
 * other lookups build on it. Nothing is cached, so each call loads and scans again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using Microsoft.Extensions.DependencyModel;
namespace Core.RabbitMQBus.IocHelper
{
    public class RuntimeHelper
    {
        public static IList<Assembly> GetAllAssemblies()
        {
          List<Assembly> list=new List<Assembly>();
            var dependencyContext=DependencyContext.Default;
            // Package libraries and serviceable ones are skipped, so mostly the application's own
            // projects and plain references remain.
            var libs = dependencyContext.CompileLibraries.Where(lib =>!lib.Serviceable && lib.Type != "package");
            foreach (var lib in libs)
            {
                try
                {
                    // A library that fails to load is skipped silently, so the list can be shorter
                    // than the filtered set.
                    var assembly = AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName(lib.Name));
                    list.Add(assembly);
                }
                catch (Exception)
                {
                
                }
            
            }
            return list;  
        }

        public static Assembly GetAssembly(string assemblyName)
        {
            // Matches the simple name exactly. Returns null when none matches.
            return GetAllAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == assemblyName);
        }

        public static IList<Type> GetAllTypes()
        {
            var list = new List<Type>();
            foreach (var assembly in GetAllAssemblies())
            {
                var typeinfos = assembly.DefinedTypes;
                foreach (var typeinfo in typeinfos)
                {
                    list.Add(typeinfo.AsType());
                }
            }

            return list;
        }

        public static IList<Type> GetTypesByAssembly(string assemblyName)
        {
            var list = new List<Type>();
            // Loads by name without the dependency-context filter, so an assembly that cannot be
            // found makes this throw instead of returning an empty list.
            var assembly = AssemblyLoadContext.Default.LoadFromAssemblyName(new AssemblyName(assemblyName));
            var typeinfos = assembly.DefinedTypes;
            foreach (var typeinfo in typeinfos)
            {
                list.Add(typeinfo.AsType());
            }
            return list;
        }

        /// <summary>
        /// 根据baseInterfaceType类型查询并返回实现类
        /// </summary>
        /// <param name="typeName"></param>
        /// <param name="baseInterfaceType"></param>
        /// <returns></returns>
        public static Type GetImplementType(string typeName, Type baseInterfaceType)
        {
            return GetAllTypes().FirstOrDefault(t =>
            {
                // Compares simple names only, for both the type and the interface, so same-named
                // types or interfaces in other namespaces also match; the first concrete,
                // non-generic class in assembly order wins.
                if (t.Name == typeName && t.GetTypeInfo().GetInterfaces().Any(b => b.Name == baseInterfaceType.Name))
                {
                    var typeInfo = t.GetTypeInfo();
                    return typeInfo.IsClass && !typeInfo.IsAbstract && !typeInfo.IsGenericType;
                }

                return false;
            });
        }
    }
}
