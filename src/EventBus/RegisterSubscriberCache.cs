/*
 * Scans an assembly for public methods marked with SubscribeAttribute. Each one is cached under
 * its queue name with a service instance and its first-parameter type, and IRabbitMqSubscriber is
 * asked to consume that queue. The two entry points differ in which classes they scan: ISubscribe
 * implementations resolved through a name-suffixed interface, or ControllerBase subclasses
 * resolved by their own type. Both build a provider from the collection as it stands when called,
 * so the subscriber and the services must already be registered. GetSubscriberMethod reads the
 * shared static cache afterwards.
 */
using Core.RabbitMQBus.Common;
using Core.RabbitMQBus.IocHelper;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Core.RabbitMQBus.EventBus
{
    public static class RegisterSubscriberCache
    {
        /// <summary>
        /// Shared by both registration methods and GetSubscriberMethod. It is keyed by queue name
        /// and holds one entry per queue.
        /// </summary>
        private static ConcurrentDictionary<string, SubscriberServiceMethodInfo> SubscriberServiceMethodDictionary = new ConcurrentDictionary<string, SubscriberServiceMethodInfo>();

        /// <summary>
        /// 进行消费者注册
        /// </summary>
        /// <param name="service"></param>
        /// <param name="assemblyName"></param>
        public static void RabbitMQRegisterSubscriber(this IServiceCollection service, string assemblyName, string subscribeClassEndsWithName)
        {
            if (string.IsNullOrEmpty(assemblyName))
                throw new ArgumentNullException("assemblyName");

            // A null result becomes DllNotFoundException below, so the scan can rely on a loaded
            // assembly.
            Assembly assembly = RuntimeHelper.GetAssembly(assemblyName);
            if (assembly == null)
            {
                throw new DllNotFoundException($@"the dll ""{assemblyName}"" not be found");
            }

            // Any class assignable to ISubscribe qualifies, abstract ones included. The next
            // filter keeps only those with a marked public method.
            var subscribeClassList = assembly.GetTypes().Where(
                    t => t.GetTypeInfo().IsClass
                         && typeof(ISubscribe).IsAssignableFrom(t.GetTypeInfo())
                 );

            // This is a separate provider built from the registrations present now, so services
            // added to the collection later are not visible to it. Each instance resolved here
            // stays in the cache.
            var servicecollectionBuild = service.BuildServiceProvider();
            // GetService returns null when no subscriber is registered, and the first Subscriber
            // call would then throw NullReferenceException.
            var rabbitMqSubscriber = servicecollectionBuild.GetService<IRabbitMqSubscriber>();

            List<Type> subscriberList = subscribeClassList.Where(s => s.GetMethods().Where(e => e.GetCustomAttribute(typeof(SubscribeAttribute)) != null).Any()).ToList();
            foreach (var type in subscriberList)
            {
                // The service is resolved through the first interface whose name ends with the
                // given suffix, and a class with no such interface is skipped.
                var imp = type.GetInterfaces().FirstOrDefault(e => e.Name.EndsWith(subscribeClassEndsWithName));
                if (imp == null)
                    continue;
                // This returns null if the interface is not registered, and the cached entry then
                // carries a null instance.
                var subscriberService = servicecollectionBuild.GetService(imp);


                List<MethodInfo> list = type.GetMethods().Where(e => e.GetCustomAttribute(typeof(SubscribeAttribute)) != null).ToList();
                foreach (var methodInfo in list)
                {
                    var subscriberMethod = new SubscriberServiceMethodInfo();
                    subscriberMethod.SubscriberService = subscriberService;

                    SubscribeAttribute attributeQueue = methodInfo.GetCustomAttribute(typeof(SubscribeAttribute)) as SubscribeAttribute;
                    if (attributeQueue != null)
                    {
                        // Only the first parameter is recorded, as the message type. A
                        // parameterless method stores null.
                        var parameterinfo = methodInfo.GetParameters().FirstOrDefault();
                        var parametertype = parameterinfo == null ? null : parameterinfo.ParameterType;

                        var queueName = attributeQueue.QueueName;

                        subscriberMethod.MethodInfo = methodInfo;
                        subscriberMethod.MethodParameterType = parametertype;
                        // GetOrAdd keeps the first method seen for a queue name. A later method
                        // with the same name is not cached, yet Subscriber is still called for it.
                        // The entry is stored before subscribing, so a delivered message can
                        // already find it.
                        SubscriberServiceMethodDictionary.GetOrAdd(queueName, subscriberMethod);

                        rabbitMqSubscriber.Subscriber(queueName);
                    }
                }
            }
        }

        /// <summary>
        /// rabbitmq 消费者注册
        /// </summary>
        /// <param name="service"></param>
        /// <param name="assemblyName"></param>
        public static void RabbitMQControllerRegisterSubscriber(this IServiceCollection service, string assemblyName)
        {
            if (string.IsNullOrEmpty(assemblyName))
                throw new ArgumentNullException("assemblyName");

            Assembly assembly = RuntimeHelper.GetAssembly(assemblyName);
            if (assembly == null)
            {
                throw new DllNotFoundException($@"the dll ""{assemblyName}"" not be found");
            }

            //反射需要注册的
            var subscribeClassList = (from type in assembly.GetTypes().AsEnumerable()
                                      where typeof(Microsoft.AspNetCore.Mvc.ControllerBase).IsAssignableFrom(type)
                                      select type).ToList();

            var servicecollectionBuild = service.BuildServiceProvider();
            var rabbitMqSubscriber = servicecollectionBuild.GetService<IRabbitMqSubscriber>();

            // Every type assignable to ControllerBase is visited, and no suffix interface is
            // involved. Types with no marked public method add nothing.
            subscribeClassList.ForEach(type =>
            {
                // The controller is resolved by its concrete type, so it must be registered as a
                // service itself. Otherwise a null instance is cached.
                var subscriberService = servicecollectionBuild.GetService(type);

                List<MethodInfo> list = type.GetMethods().Where(e => e.GetCustomAttribute(typeof(SubscribeAttribute)) != null).ToList();
                foreach (var methodInfo in list)
                {
                    var subscriberMethod = new SubscriberServiceMethodInfo();
                    subscriberMethod.SubscriberService = subscriberService;

                    SubscribeAttribute attributeQueue = methodInfo.GetCustomAttribute(typeof(SubscribeAttribute)) as SubscribeAttribute;
                    if (attributeQueue != null)
                    {
                        var parameterinfo = methodInfo.GetParameters().FirstOrDefault();
                        var parametertype = parameterinfo == null ? null : parameterinfo.ParameterType;

                        var queueName = attributeQueue.QueueName;

                        subscriberMethod.MethodInfo = methodInfo;
                        subscriberMethod.MethodParameterType = parametertype;
                        // Both methods share one dictionary, so the first registration of a queue
                        // name wins across them.
                        SubscriberServiceMethodDictionary.GetOrAdd(queueName, subscriberMethod);

                        rabbitMqSubscriber.Subscriber(queueName);
                    }
                }
            });
        }

        /// <summary>
        /// 从缓存的Dictionary中获取方法和类的实例
        /// </summary>
        /// <param name="queueName"></param>
        /// <returns></returns>
        public static SubscriberServiceMethodInfo GetSubscriberMethod(string queueName)
        {
            // TryGetValue leaves method null for an unregistered queue, so callers get null rather
            // than an exception. A null queueName throws ArgumentNullException.
            SubscriberServiceMethodDictionary.TryGetValue(queueName, out var method);
            return method;
        }
    }
}
