using System.Threading;
using Core.RabbitMQBus.EventBus;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client.Exceptions;
using Xunit;

namespace Core.RabbitMQBus.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void DisposeClosesTheConnectionForGood()
        {
            var connectionChannel = SubscribeTests.Services().BuildServiceProvider().GetRequiredService<IConnectionChannel>();

            connectionChannel.Dispose();
            Thread.Sleep(2000);

            Assert.Throws<AlreadyClosedException>(() => connectionChannel.GetChannel());
        }
    }
}
