using System;

namespace Core.RabbitMQBus.Common
{
    /// <summary>
    /// Names the queue whose messages are handed to this method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class SubscribeAttribute : Attribute
    {
        public SubscribeAttribute(string queueName)
        {
            QueueName = queueName;
        }

        public string QueueName { get; }
    }
}
