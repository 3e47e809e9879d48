/*
 * Checks IConnectionChannel against a local broker. It opens with the options TestBus registers,
 * retries before failing when nothing listens, and stays closed after Dispose.
 */
using System.Diagnostics;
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
        public void ConnectsWithTheRegisteredOptions()
        {
            var connectionChannel = TestBus.Services().BuildServiceProvider().GetRequiredService<IConnectionChannel>();

            var connection = connectionChannel.GetConnection();
            Assert.True(connection.IsOpen);
            // The endpoint port comes from the Port option, which is 5672 by TestBus.Services's
            // default.
            Assert.Equal(5672, connection.Endpoint.Port);
            Assert.Equal("core.rabbitmqbus.tests", connectionChannel.ExchangeName);
            // Each test builds its own provider, so disposing here leaves TestBus's shared
            // connection alone.
            connectionChannel.Dispose();
        }

        [Fact]
        public void RetriesThenThrowsWhereNoBrokerListens()
        {
            // Port 5999 is taken to have no broker. The test expects at least four seconds of
            // retries before BrokerUnreachableException.
            var provider = TestBus.Services(5999).BuildServiceProvider();
            var stopwatch = Stopwatch.StartNew();

            Assert.Throws<BrokerUnreachableException>(() => provider.GetRequiredService<IConnectionChannel>());
            Assert.True(stopwatch.Elapsed.TotalSeconds >= 4);
        }

        [Fact]
        public void DisposeClosesTheConnectionForGood()
        {
            var connectionChannel = TestBus.Services().BuildServiceProvider().GetRequiredService<IConnectionChannel>();

            connectionChannel.Dispose();
            // Gives the close time to finish before GetChannel is tried. The test expects no
            // reconnect in that span.
            Thread.Sleep(2000);

            Assert.Throws<AlreadyClosedException>(() => connectionChannel.GetChannel());
        }
    }
}
