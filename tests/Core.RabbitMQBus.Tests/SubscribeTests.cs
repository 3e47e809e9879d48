/*
 * End-to-end checks against the shared TestBus. A published Note reaches its [Subscribe] method
 * once and is acked, and a failing or throwing handler is logged and gets the message again. A
 * controller handler runs on the cached instance, and registration caches what dispatch needs.
 * Each wait on a handler's TaskCompletionSource is capped at ten seconds, so a lost delivery fails
 * by timeout instead of hanging.
 */
using System;
using System.Threading.Tasks;
using Core.RabbitMQBus.EventBus;
using Xunit;

namespace Core.RabbitMQBus.Tests
{
    public class SubscribeTests
    {
        [Fact]
        public async Task PublishedObjectReachesSubscribeMethodOnceAndIsAcked()
        {
            // Reading Publisher starts the bus first, so the subscribers are consuming before the
            // message goes out.
            TestBus.Publisher.Publish("tests.note", new Note { Text = "hello" });

            var got = await NoteService.Got.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("hello", got.Text);
            // Zero ready and unacked messages means the broker got the ack, and Poll gives it time
            // to arrive.
            Assert.Equal(0, TestBus.Poll(() => TestBus.MessagesOn("tests.note"), n => n == 0));
            // A single call shows the message was not redelivered before the ack.
            Assert.Equal(1, NoteService.Calls);
        }

        [Fact]
        public async Task FailedOrThrowingHandlerIsLoggedAndRedelivered()
        {
            TestBus.Publisher.Publish("tests.failing", new Note { Text = "again" });

            // This completes only on the third delivery, after a false result and then a thrown
            // exception each led to a requeue.
            var got = await FailingService.Redelivered.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("again", got.Text);
            // The failure's Message and the exception's message are both logged under the same
            // title.
            Assert.Contains(("订阅执行异常", "first try fails"), TestBus.Log.Entries);
            Assert.Contains(("订阅执行异常", "second try throws"), TestBus.Log.Entries);
        }

        [Fact]
        public async Task ControllerSubscribeMethodReachesThatController()
        {
            TestBus.Publisher.Publish("tests.controller", new Note { Text = "to controller" });

            var got = await NoteController.Got.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The controller instance that ran must be the one cached for the queue.
            Assert.Same(RegisterSubscriberCache.GetSubscriberMethod("tests.controller").SubscriberService, got);
        }

        [Fact]
        public void RegisterSubscriberCachesServiceMethodAndParameterType()
        {
            // Forces the bus to start, which fills the registration cache.
            _ = TestBus.Provider;
            var method = RegisterSubscriberCache.GetSubscriberMethod("tests.note");

            Assert.IsType<NoteService>(method.SubscriberService);
            Assert.Equal(typeof(NoteService).GetMethod("Received"), method.MethodInfo);
            Assert.Equal(typeof(Note), method.MethodParameterType);
            // Registration rejects an empty assembly name and an assembly that cannot be found,
            // each with its own exception.
            Assert.Throws<ArgumentNullException>(() => TestBus.Services().RabbitMQRegisterSubscriber("", "Service"));
            Assert.Throws<DllNotFoundException>(() => TestBus.Services().RabbitMQRegisterSubscriber("No.Such.Assembly", "Service"));
        }
    }
}
