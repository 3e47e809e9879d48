using System;
using System.Net.Sockets;
using Core.RabbitMQBus.Common;
using RabbitMQ.Client;


namespace Core.RabbitMQBus.EventBus
{
    /// <summary>
    /// Provides the RabbitMQ connection, its channel and the exchange name that publishers and
    /// subscribers use.
    /// Disposing closes the single broker connection that every channel was created from.
    /// </summary>
    public interface IConnectionChannel : IDisposable
    {
        string ExchangeName { get; }
        IModel GetChannel();
        IConnection GetConnection();
    }
}
