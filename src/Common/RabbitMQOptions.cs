namespace Core.RabbitMQBus.Common
{
    /// <summary>
    /// Broker connection settings and the exchange name, set through RegisterRabbitMQ.
    /// </summary>
    public class RabbitMQOptions
    {
        public string HostName { get; set; }

        public int Port { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string VirtualHost { get; set; }

        public string ExchangeName { get; set; }
    }
}
