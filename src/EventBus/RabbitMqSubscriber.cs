/*
 * Starts a consumer for a queue and binds the queue to the shared exchange with the queue name as
 * routing key. Each received message is decoded, matched by its routing key to a registered
 * handler method, deserialized into that method's parameter type and passed to it. A succeeded
 * result acks the message, while a failed result or any exception nacks it with requeue. The
 * lifecycle handlers only log.
 */
using Core.RabbitMQBus.Common;
using Core.RabbitMQBus.Log;
using Microsoft.Extensions.Logging;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using System;
using System.Threading.Tasks;

namespace Core.RabbitMQBus.EventBus
{
    public class RabbitMqSubscriber : IRabbitMqSubscriber
    {
        private readonly ILogger<RabbitMqSubscriber> _rabbitMqSubscriberLogger;
        private readonly ILoggerHelper _loggerHelper;
        private readonly IConnectionChannel _connectionChannel;
        public RabbitMqSubscriber(IConnectionChannel connectionChannel, ILoggerHelper loggerHelper
            , ILogger<RabbitMqSubscriber> rabbitMqSubscriberLogger)
        {
            this._loggerHelper = loggerHelper;
            this._connectionChannel = connectionChannel;
            this._rabbitMqSubscriberLogger = rabbitMqSubscriberLogger;
        }

        public void Subscriber(string queueName)
        {
            // Each call opens its own channel that lives as long as the consumer; the queue
            // declaration, binding, prefetch and acknowledgements all run on it.
            var channel = _connectionChannel.GetChannel();
            // The queue is durable, shared and not auto-deleted, so it and its stored messages
            // outlive this consumer.
            channel.QueueDeclare(queue: queueName, durable: true, exclusive: false, autoDelete: false, arguments: null);
            channel.QueueBind(queue: queueName,
                exchange: _connectionChannel.ExchangeName,
                routingKey: queueName);

            EventingBasicConsumer consumer = new EventingBasicConsumer(channel);

            // Up to 1000 unacknowledged messages are delivered to this consumer before the broker
            // waits for acks; a prefetchSize of 0 means no byte limit.
            channel.BasicQos(prefetchSize: 0, prefetchCount: 1000, global: false);
            //当消费者关闭时触发回调
            consumer.Shutdown += OnConsumerShutdown;

            //当消费者注册时触发回调
            consumer.Registered += OnConsumerRegistered;

            //当消费者卸载时触发回调
            consumer.Unregistered += OnConsumerUnregistered;

            //当消费者被取消时触发回调
            consumer.ConsumerCancelled += OnConsumerConsumerCancelled;

            consumer.Received += (model, ea) =>
            {
                // Decoded with Encoding.Default to match the publisher's encoding.
                var messageStr = System.Text.Encoding.Default.GetString(ea.Body);
                try
                {
                    // Because of the binding above, the routing key equals the queue name, so the
                    // queue name is the lookup key.
                    var methodInfo = RegisterSubscriberCache.GetSubscriberMethod(ea.RoutingKey);
                    var methodParameterInstance = SwifterJsonSerializer.DeserializeObject(messageStr, methodInfo.MethodParameterType);
                    // The handler must return Task<ExecuteMethodResult>. Reading .Result blocks the
                    // consumer thread until it finishes.
                    var task = (Task<ExecuteMethodResult>)methodInfo.MethodInfo.Invoke(methodInfo.SubscriberService, new[] { methodParameterInstance });
                    if (task.Result.IsSucceed)
                    {
                        channel.BasicAck(deliveryTag: ea.DeliveryTag, multiple: false);
                    }
                    else
                    {
                        _loggerHelper.LogInfo("订阅执行异常", task.Result.Message);
                        // With requeue set to true the message goes back to the queue, so a
                        // handler that keeps failing receives the same message again.
                        channel.BasicNack(ea.DeliveryTag, false, true);
                    }
                }
                catch (Exception ex)
                {
                    // A handler that throws, or a body that does not deserialize, is logged and
                    // nacked like a failed result, so the message goes back to the queue.
                    _loggerHelper.LogInfo("订阅执行异常", ex.GetBaseException().Message);
                    channel.BasicNack(ea.DeliveryTag, false, true);
                }
            };
            // With autoAck off, each delivery stays unacknowledged and counts toward the prefetch
            // limit until the handler path acks or nacks it.
            channel.BasicConsume(queue: queueName, autoAck: false, consumer: consumer);
        }

        /// <summary>
        /// 消费者被取消回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnConsumerConsumerCancelled(object sender, ConsumerEventArgs e)
        {
            this._loggerHelper.LogInfo("取消消费者", e.ConsumerTag);
        }

        /// <summary>
        /// 消费者取消注册的回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnConsumerUnregistered(object sender, ConsumerEventArgs e)
        {
            this._loggerHelper.LogInfo("消费者取消注册", e.ConsumerTag);
        }

        /// <summary>
        /// 消费者注册回调
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnConsumerRegistered(object sender, ConsumerEventArgs e)
        {
            _rabbitMqSubscriberLogger.LogInformation($"消费者已启动:{e.ConsumerTag}");
            this._loggerHelper.LogInfo("消费者注册", e.ConsumerTag);
        }

        /// <summary>
        /// 消费者关闭时的回调方法
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnConsumerShutdown(object sender, ShutdownEventArgs e)
        {
            this._loggerHelper.LogInfo("消费者宕机", e.ReplyText);
        }
    }
}
