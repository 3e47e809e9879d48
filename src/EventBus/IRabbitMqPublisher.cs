/*
 * Contract for sending an object to a named queue, either blocking or awaitable.
 */
using System.Threading.Tasks;

namespace Core.RabbitMQBus.EventBus
{
    public interface IRabbitMqPublisher
    {
        void Publish(string queueName, object content);
        
        Task PublishAsync(string queueName, object content);
    }
}
