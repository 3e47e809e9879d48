/*
 * Checks what the publisher puts on the broker: persistent JSON bodies from both Publish and
 * PublishAsync, a logged entry when the broker refuses a message, and a serializer round trip.
 * Before each broker test, BoundQueue readies a queue bound to the test exchange and empties it,
 * so earlier runs leave nothing behind.
 */
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Core.RabbitMQBus.EventBus;
using Microsoft.Extensions.DependencyInjection;
using RabbitMQ.Client;
using Xunit;

namespace Core.RabbitMQBus.Tests
{
    public class PublishTests
    {
        private static IModel BoundQueue(string queue, IDictionary<string, object> arguments = null)
        {
            var channel = TestBus.Provider.GetRequiredService<IConnectionChannel>().GetChannel();
            // The queue is durable, non-exclusive and not auto-deleted. Arguments take effect on
            // first declaration, and the broker refuses a redeclaration with different ones.
            channel.QueueDeclare(queue, true, false, false, arguments);
            // The routing key is the queue name, which is the key the tests publish with.
            channel.QueueBind(queue, "core.rabbitmqbus.tests", queue);
            channel.QueuePurge(queue);
            return channel;
        }

        [Fact]
        public async Task PublishAndPublishAsyncPutPersistentJsonOnTheQueue()
        {
            var channel = BoundQueue("tests.published");

            TestBus.Publisher.Publish("tests.published", new Note { Text = "sync" });
            await TestBus.Publisher.PublishAsync("tests.published", new Note { Text = "async" });

            foreach (var text in new[] { "sync", "async" })
            {
                // BasicGet with autoAck true removes the message as it reads it. Poll retries for
                // about five seconds until one arrives, and "sync" is expected first since it was
                // published first.
                var result = TestBus.Poll(() => channel.BasicGet("tests.published", true), r => r != null);
                Assert.Equal("{\"Text\":\"" + text + "\"}", Encoding.Default.GetString(result.Body));
                Assert.True(result.BasicProperties.Persistent);
            }
        }

        [Fact]
        public void BrokerNackIsLoggedWithTheMessage()
        {
            // A max length of zero with reject-publish makes the broker nack every publish to this
            // queue.
            BoundQueue("tests.rejected", new Dictionary<string, object> { ["x-max-length"] = 0, ["x-overflow"] = "reject-publish" });

            TestBus.Publisher.Publish("tests.rejected", new Note { Text = "refused" });

            // The expected entry pairs the library's log title for a nacked publish with the
            // refused message's JSON.
            var entry = ("RabbitMQ发布者确认异常", "{\"Text\":\"refused\"}");
            Assert.Contains(entry, TestBus.Poll(() => TestBus.Log.Entries.ToArray(), e => System.Array.IndexOf(e, entry) >= 0));
        }

        [Fact]
        public void SerializedBytesDeserializeToTheObject()
        {
            // The bytes are read back as text with Encoding.Default, as the other tests read
            // message bodies.
            var bytes = SwifterJsonSerializer.SerializeObjectToByte(new Note { Text = "round trip" });

            Assert.Equal("round trip", SwifterJsonSerializer.DeserializeObject<Note>(Encoding.Default.GetString(bytes)).Text);
        }
    }
}
