using System;
using System.Threading.Tasks;
using Core.RabbitMQBus.Common;
using Core.RabbitMQBus.EventBus;
using Core.RabbitMQBus.Extensions;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Core.RabbitMQBus.Tests
{
    public class Note
    {
        public string Text { get; set; }
    }

    public interface INoteService
    {
        Task<ExecuteMethodResult> Received(Note note);
    }

    public class NoteService : INoteService, ISubscribe
    {
        public static readonly TaskCompletionSource<Note> Got = new TaskCompletionSource<Note>();

        [Subscribe("tests.note")]
        public Task<ExecuteMethodResult> Received(Note note)
        {
            Got.TrySetResult(note);
            return Task.FromResult(new ExecuteMethodResult { IsSucceed = true });
        }
    }

    public class SubscribeTests
    {
        public static ServiceCollection Services()
        {
            var services = new ServiceCollection();
            services.AddLogging();
            services.RegisterRabbitMQ(o =>
            {
                o.HostName = "localhost";
                o.Port = 5672;
                o.UserName = "guest";
                o.Password = "guest";
                o.VirtualHost = "/";
                o.ExchangeName = "core.rabbitmqbus.tests";
            });
            return services;
        }

        [Fact]
        public async Task PublishedObjectReachesSubscribeMethod()
        {
            var services = Services();
            services.AddSingleton<INoteService, NoteService>();
            var publisher = services.BuildServiceProvider().GetRequiredService<IRabbitMqPublisher>();
            services.RabbitMQRegisterSubscriber("Core.RabbitMQBus.Tests", "Service");

            publisher.Publish("tests.note", new Note { Text = "hello" });

            var got = await NoteService.Got.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("hello", got.Text);
        }
    }
}
