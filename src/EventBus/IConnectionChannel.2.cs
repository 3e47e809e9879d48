using RabbitMQ.Client;

namespace Core.RabbitMQBus.EventBus
{
    /// <summary>
    /// Provides the RabbitMQ connection, its channel and the exchange name that publishers and
    /// subscribers use.
    /// </summary>
    public interface IConnectionChannel
    {
        IModel GetChannel();

        IConnection GetConnection();

        string ExchangeName { get; }
    }
}
