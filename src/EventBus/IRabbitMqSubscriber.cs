/*
 * Contract for starting consumption of a queue identified by name.
 */
namespace Core.RabbitMQBus.EventBus
{
    public interface IRabbitMqSubscriber
    {
        void Subscriber(string queueName);
    }
}
