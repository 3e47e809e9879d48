using System;
using System.Net.Sockets;
using Core.RabbitMQBus.Common;
using RabbitMQ.Client;


namespace Core.RabbitMQBus.EventBus
{
    /// <summary>
    /// Disposing closes the single broker connection that every channel was created from.
    /// </summary>
    public interface IConnectionChannel : IDisposable
    {
        string ExchangeName { get; }
        IModel GetChannel();
        IConnection GetConnection();
    }
}
