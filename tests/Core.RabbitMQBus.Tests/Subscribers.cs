/*
 * Handlers and the message type the test bus dispatches to. NoteService and FailingService carry
 * ISubscribe for the service scan, and NoteController derives from ControllerBase for the
 * controller scan. BaseNoteService is abstract and serves only the type-lookup test. Static
 * TaskCompletionSources let tests await a delivery, and TrySetResult keeps later deliveries from
 * throwing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Core.RabbitMQBus.Common;
using Microsoft.AspNetCore.Mvc;

namespace Core.RabbitMQBus.Tests
{
    /// <summary>
    /// It serializes as {"Text":"..."}, the shape PublishTests expects.
    /// </summary>
    public class Note
    {
        public string Text { get; set; }
    }

    public interface INoteService
    {
        Task<ExecuteMethodResult> Received(Note note);
    }

    public class NoteService : INoteService, ISubscribe
    {
        /// <summary>
        /// These are static so a test can see what the handler received without holding the
        /// instance. They last the whole run, so Got keeps only the first Note.
        /// </summary>
        public static readonly TaskCompletionSource<Note> Got = new TaskCompletionSource<Note>();
        public static int Calls;

        [Subscribe("tests.note")]
        public Task<ExecuteMethodResult> Received(Note note)
        {
            // Interlocked because the consumer may call on a thread other than the one the test
            // reads from.
            Interlocked.Increment(ref Calls);
            Got.TrySetResult(note);
            return Task.FromResult(new ExecuteMethodResult { IsSucceed = true });
        }
    }

    /// <summary>
    /// Abstract, so GetImplementType must skip it.
    /// </summary>
    public abstract class BaseNoteService : INoteService
    {
        public abstract Task<ExecuteMethodResult> Received(Note note);
    }

    public interface IFailingService
    {
        Task<ExecuteMethodResult> Received(Note note);
    }

    /// <summary>
    /// Fails its first delivery, throws on the second and takes the third.
    /// </summary>
    public class FailingService : IFailingService, ISubscribe
    {
        public static readonly TaskCompletionSource<Note> Redelivered = new TaskCompletionSource<Note>();
        /// <summary>
        /// This is a per-instance counter, so all three deliveries must reach the same instance for
        /// the sequence to advance.
        /// </summary>
        private int _calls;

        [Subscribe("tests.failing")]
        public Task<ExecuteMethodResult> Received(Note note)
        {
            // Numbers each delivery: 1 returns failure, 2 throws, and 3 and later succeed.
            var call = Interlocked.Increment(ref _calls);
            if (call == 1)
            {
                return Task.FromResult(new ExecuteMethodResult { IsSucceed = false, Message = "first try fails" });
            }
            if (call == 2)
            {
                throw new InvalidOperationException("second try throws");
            }
            Redelivered.TrySetResult(note);
            return Task.FromResult(new ExecuteMethodResult { IsSucceed = true });
        }
    }

    public class NoteController : ControllerBase
    {
        public static readonly TaskCompletionSource<NoteController> Got = new TaskCompletionSource<NoteController>();

        [Subscribe("tests.controller")]
        public Task<ExecuteMethodResult> Received(Note note)
        {
            // Hands out itself so the test can compare it with the cached subscriber.
            Got.TrySetResult(this);
            return Task.FromResult(new ExecuteMethodResult { IsSucceed = true });
        }
    }
}
