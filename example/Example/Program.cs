/*
 * Builds the example bus, publishes each command-line argument as an Order to "order.created" and
 * "order.shipped", and then blocks while the handlers consume. Both handlers are added as
 * singletons before the two subscriber registration calls. Those calls come after the publisher is
 * resolved.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Conference.Domain;
using Core.RabbitMQBus.EventBus;
using Core.RabbitMQBus.Extensions;
using Core.RabbitMQBus.IocHelper;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Example
{
    /// <summary>
    /// Publishes each command-line argument as an Order and consumes it until Ctrl+C.
    /// </summary>
    public class Program
    {
        public static async Task Main(string[] args)
        {
            var services = new ServiceCollection();
            services.AddLogging(builder => builder.AddConsole());
            services.RegisterRabbitMQ(options =>
            {
                // These are a local RabbitMQ broker's default port and guest account. ExchangeName
                // names the exchange that publishes go to.
                options.HostName = "localhost";
                options.Port = 5672;
                options.UserName = "guest";
                options.Password = "guest";
                options.VirtualHost = "/";
                options.ExchangeName = "conference.example";
            });
            services.AddSingleton<IOrderService, OrderService>();
            services.AddSingleton<OrderController>();

            // The publisher declares the exchange that the subscribers' queues are bound to.
            var publisher = services.BuildServiceProvider().GetRequiredService<IRabbitMqPublisher>();
            // Scans Conference.Domain with the "Service" argument. OrderService carries ISubscribe
            // and handles "order.created".
            services.RabbitMQRegisterSubscriber("Conference.Domain", "Service");
            // Registers the [Subscribe] methods of Conference.Domain's controllers, here
            // OrderController for "order.shipped".
            services.RabbitMQControllerRegisterSubscriber("Conference.Domain");

            // Prints the type resolved from the simple name. The library's tests expect
            // Conference.Domain.Order.
            Console.WriteLine(TypeNameProvider.GetType("Order"));

            // With no arguments nothing is published and the program only waits.
            foreach (var name in args)
            {
                // An empty argument reaches OrderService with an empty name, which it reports as a
                // failure.
                publisher.Publish("order.created", new Order { Name = name });
                await publisher.PublishAsync("order.shipped", new Order { Name = name });
            }

            // Keeps Main from returning, so the process and its consumers stay up.
            await Task.Delay(Timeout.Infinite);
        }
    }
}
