/*
 * Empty class that serves as the service key the JSON serializer is registered under.
 */
namespace Core.RabbitMQBus.EventBus
{
    public class ISerializer
    {
    }
}
