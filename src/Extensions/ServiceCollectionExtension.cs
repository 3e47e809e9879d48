/*
 * Registers the options callback and every bus service as a singleton, so one connection, one
 * publisher channel and one subscriber are shared across the application. ConnectionChannel
 * connects in its constructor, so the first resolution of the connection, the publisher or the
 * subscriber blocks on the broker retries.
 */
using System;
using Core.RabbitMQBus.Common;
using Core.RabbitMQBus.EventBus;
using Core.RabbitMQBus.Log;
using Microsoft.Extensions.DependencyInjection;

namespace Core.RabbitMQBus.Extensions
{
    public static class ServiceCollectionExtension
    {
        public static void RegisterRabbitMQ(this IServiceCollection services,
            Action<RabbitMQOptions> options)
        {
            services.Configure<RabbitMQOptions>(options);
            services.AddSingleton<ILoggerHelper, ExceptionLessLogger>();
            services.AddSingleton<IConnectionChannel, ConnectionChannel>();
            services.AddSingleton<ISerializer, SwifterJsonSerializer>();
            services.AddSingleton<IRabbitMqPublisher, RabbitMqPublisher>();
            services.AddSingleton<IRabbitMqSubscriber, RabbitMqSubscriber>();
        }
    }
}
