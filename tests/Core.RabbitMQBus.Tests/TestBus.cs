/*
 * Shared harness for the integration tests. Services builds a collection aimed at a local broker
 * and the test exchange, and the lazy Provider starts the bus once for the whole run. Start
 * declares and purges the three test queues before registering subscribers, and swaps in
 * RecordingLogger so tests can assert on log entries. MessagesOn asks rabbitmqctl for a queue's
 * count, and Poll rereads a value until a condition holds.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.RabbitMQBus.EventBus;
using Core.RabbitMQBus.Extensions;
using Core.RabbitMQBus.Log;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// The tests share one publisher, whose channel is not for concurrent use.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.RabbitMQBus.Tests
{
    /// <summary>
    /// Records what the library logs, in place of ExceptionLessLogger.
    /// </summary>
    public class RecordingLogger : ILoggerHelper
    {
        /// <summary>
        /// A concurrent queue, because consumer threads log while tests read Entries.
        /// </summary>
        public readonly ConcurrentQueue<(string Title, string Message)> Entries = new ConcurrentQueue<(string, string)>();

        public void LogInfo(string title, string message)
        {
            Entries.Enqueue((title, message));
        }

        public Task LogInfoAsync(string title, string message)
        {
            LogInfo(title, message);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// The bus against the local broker, joined once as a program does: the publisher first, then the
    /// subscribers of this assembly.
    /// </summary>
    public static class TestBus
    {
        public static readonly RecordingLogger Log = new RecordingLogger();

        /// <summary>
        /// Lazy runs Start once, thread-safely by default, on the first use of Provider or
        /// Publisher.
        /// </summary>
        private static readonly Lazy<IServiceProvider> _provider = new Lazy<IServiceProvider>(Start);

        public static IServiceProvider Provider => _provider.Value;

        public static IRabbitMqPublisher Publisher => Provider.GetRequiredService<IRabbitMqPublisher>();

        /// <summary>
        /// The port parameter lets ConnectionTests aim at a port with no broker. Every other
        /// setting is fixed.
        /// </summary>
        public static ServiceCollection Services(int port = 5672)
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.RegisterRabbitMQ(o =>
            {
                o.HostName = "localhost";
                o.Port = port;
                o.UserName = "guest";
                o.Password = "guest";
                o.VirtualHost = "/";
                o.ExchangeName = "core.rabbitmqbus.tests";
            });
            return services;
        }

        private static IServiceProvider Start()
        {
            var services = Services();
            // Registered before the provider is built, so the library's log entries land in Log.
            services.AddSingleton<ILoggerHelper>(Log);
            services.AddSingleton<INoteService, NoteService>();
            services.AddSingleton<IFailingService, FailingService>();
            services.AddSingleton<NoteController>();
            var provider = services.BuildServiceProvider();
            // Resolved only so the exchange exists before any queue is bound to it.
            provider.GetRequiredService<IRabbitMqPublisher>();
            var channel = provider.GetRequiredService<IConnectionChannel>().GetChannel();
            foreach (var queue in new[] { "tests.note", "tests.failing", "tests.controller" })
            {
                // A queue is declared before it is purged, because purging a missing queue is a
                // channel error.
                channel.QueueDeclare(queue, true, false, false, null);
                channel.QueuePurge(queue);
            }
            // Subscribers are registered only after the purge, so they see only messages the tests
            // publish.
            services.RabbitMQRegisterSubscriber("Core.RabbitMQBus.Tests", "Service");
            services.RabbitMQControllerRegisterSubscriber("Core.RabbitMQBus.Tests");
            return provider;
        }

        /// <summary>
        /// Ready and unacked messages on a queue, as the broker counts them.
        /// </summary>
        public static int MessagesOn(string queue)
        {
            // This needs rabbitmqctl on the PATH with rights to query the local broker.
            var process = Process.Start(new ProcessStartInfo("rabbitmqctl", "list_queues -q --no-table-headers name messages") { RedirectStandardOutput = true });
            // The trailing tab stops a queue whose name is a prefix of another from matching.
            // First throws if the queue is not listed.
            var line = process.StandardOutput.ReadToEnd().Split('\n').First(l => l.StartsWith(queue + "\t"));
            process.WaitForExit();
            // The second column is the count, so "tests.note\t0" gives 0.
            return int.Parse(line.Split('\t')[1]);
        }

        /// <summary>
        /// Reads up to 51 times with 100 ms pauses, about five seconds. It returns the last value
        /// even if done never held, so the caller's assert reports the failure.
        /// </summary>
        public static T Poll<T>(Func<T> read, Func<T, bool> done)
        {
            var value = read();
            for (var i = 0; i < 50 && !done(value); i++)
            {
                Thread.Sleep(100);
                value = read();
            }
            return value;
        }
    }
}
