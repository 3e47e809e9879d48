/*
 * Publishes JSON messages to a durable direct exchange on one channel opened in the constructor,
 * with publisher confirms turned on. Each publish stores the serialized text under the sequence
 * number the broker will confirm. Ack handlers drop those entries, and nack handlers log the text
 * and then drop it. The dictionary thus holds what the broker has not yet confirmed or rejected,
 * and it is shared by both publish methods and both broker callbacks.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Core.RabbitMQBus.Common;
using Core.RabbitMQBus.Log;
using Polly;
using Polly.Retry;
using RabbitMQ.Client;
using RabbitMQ.Client.Exceptions;

namespace Core.RabbitMQBus.EventBus
{
    public class RabbitMqPublisher : IRabbitMqPublisher
    {
        private readonly ILoggerHelper _loggerHelper;
        private readonly IConnectionChannel _connectionChannel;
        private readonly IModel _channel;
        private IBasicProperties properties;
        /// <summary>
        /// Keyed by publish sequence number, with the serialized message text as value, so that a
        /// rejected message can be logged.
        /// </summary>
        ConcurrentDictionary<ulong, string> confirmedDictionary = new ConcurrentDictionary<ulong, string>();
        public RabbitMqPublisher(IConnectionChannel connectionChannel, ILoggerHelper loggerHelper)
        {
            _loggerHelper = loggerHelper;
            _connectionChannel = connectionChannel;
            _channel = _connectionChannel.GetChannel();
            // Direct exchange, durable and not auto-deleted: a message reaches a queue only when
            // its routing key equals the binding key, and the subscriber sets that key to the
            // queue name.
            _channel.ExchangeDeclare(_connectionChannel.ExchangeName, "direct", true, false);
            _channel.ConfirmSelect();//如果想开启确认模式，需要在信道上调用confirmSelect方法
                                     //监听哪些消息成功了。监听哪些消息失败了。最好把正确的消息同时记录。在回调方法调用的时候去除掉。
            _channel.BasicAcks += (s, e) =>
            {
                if (e.Multiple)
                {
                    /*
                    批量  在队列开启批量确认模式。（效率很高，需要注意消息可靠性）  

                    只用少量的ack确认，可以保证所有数据被broker确认了

                    Multiple的取值可以为true和false。
                    true代表批量应答channel上未应答的消息。比如说channel上有传送tag 833到833 ，假设这些发送的消息中已经有5，6被确认了。当前应答的tag是8，那么5，6两条消息也会被一起确认。   
                    false只会应答tag等于8的消息。 5和6 不会确认。    
                    */

                    var confirms = confirmedDictionary.Where(k => k.Key <= e.DeliveryTag);
                    // ConcurrentDictionary allows removal while its Where query is being
                    // enumerated. Example: with tags 3, 4 and 9 pending, a multiple ack for tag 4
                    // removes 3 and 4 and keeps 9.
                    foreach (var confirm in confirms)
                    {
                        confirmedDictionary.TryRemove(confirm.Key, out _);
                    }
                }
                else
                {
                    // 单条
                    confirmedDictionary.TryRemove(e.DeliveryTag, out _);
                }
            };
            _channel.BasicNacks += (s, e) =>
            {
                //如果消息没有被rabbitmq队列接收, 则会执行到这里。
                if (e.Multiple)
                {
                    var confirms = confirmedDictionary.Where(k => k.Key <= e.DeliveryTag);
                    foreach (var confirm in confirms)
                    {
                        confirmedBasicNackLog(confirm.Key);
                    }
                }
                else
                {
                    confirmedBasicNackLog(e.DeliveryTag);
                }
            };
        }

        /// <summary>
        /// Logs the stored text for a rejected sequence number and then forgets it; an unknown
        /// number is logged with a null value.
        /// </summary>
        public void confirmedBasicNackLog(ulong sequenceNumber)
        {
            confirmedDictionary.TryGetValue(sequenceNumber, out var v);
            this._loggerHelper.LogInfo("RabbitMQ发布者确认异常", v);
            confirmedDictionary.TryRemove(sequenceNumber, out _);
        }

        public void Publish(string queueName, object content)
        {
            try
            {
                var message = SwifterJsonSerializer.SerializeObject(content);
                // NextPublishSeqNo must be read before BasicPublish, because publishing advances
                // it; the stored key then matches the tag in the later ack or nack.
                confirmedDictionary.TryAdd(_channel.NextPublishSeqNo, message);
                // Encoded with Encoding.Default, the same encoding the subscriber decodes with,
                // and the two must stay alike.
                var body = Encoding.Default.GetBytes(message);
                properties = _channel.CreateBasicProperties();
                properties.Persistent = true;

                _channel.BasicPublish(_connectionChannel.ExchangeName, queueName, properties, body);
            }
            catch (Exception e)
            {
                _loggerHelper.LogInfo("发布消息异常", e.Message);
                throw;
            }
        }



        public async Task PublishAsync(string queueName, object content)
        {
            try
            {
                var message = SwifterJsonSerializer.SerializeObject(content);
                confirmedDictionary.TryAdd(_channel.NextPublishSeqNo, message);
                var body = Encoding.Default.GetBytes(message);
                properties = _channel.CreateBasicProperties();
                properties.Persistent = true;

                _channel.BasicPublish(_connectionChannel.ExchangeName, queueName, properties, body);
                // The publish itself runs synchronously and this await returns at once, so only
                // the failure log is asynchronous.
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                await _loggerHelper.LogInfoAsync("发布消息异常", ex.Message);
                throw;
            }
        }
    }

}
