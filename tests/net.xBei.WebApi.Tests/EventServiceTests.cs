/*
 * Tests for EventService and EventQueueBackgroundService. Handlers run in registration order, and
 * data fired before anyone subscribes is replayed to the first handler. Concurrent subscribe and
 * fire calls lose nothing, and handlers can be removed by key or by delegate. A failing handler is
 * tried three times without stopping the rest, while a handler for the wrong data type aborts the
 * fire. The queue worker keeps within MaxThreadCount, retries, and saves leftovers on stop. xUnit
 * creates a new class instance, and so a new EventService, for every test.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging.Abstractions;
using net.xBei.WebApi.Repository;
using Xunit;

namespace net.xBei.WebApi.Tests
{
    public class EventServiceTests
    {
        private readonly EventService events = new(NullLogger<EventService>.Instance);

        [Fact]
        public async Task Handlers_run_in_order_and_data_fired_early_is_replayed()
        {
            var seen = new ConcurrentQueue<string>();
            // Nothing is subscribed yet, so the value 1 is held. Registering a replays it
            // asynchronously, and the loop waits up to about a second for that replay.
            await events.FireAsync("k", 1);
            events.On<int>("a", "k", d => { seen.Enqueue("a" + d); return Task.FromResult(true); });
            for (int i = 0; i < 50 && seen.IsEmpty; i++)
            {
                await Task.Delay(20);
            }
            events.On<int>("b", "k", d => { seen.Enqueue("b" + d); return Task.FromResult(true); });
            await events.FireAsync("k", 2);
            // a runs before b for the same data, and b, registered after the replay, sees only 2.
            Assert.Equal(["a1", "a2", "b2"], seen);
        }

        [Fact]
        public async Task Concurrent_registrations_and_fires_lose_nothing()
        {
            int fired = 0, replayed = 0;
            // There are 2000 keys. Two threads register h on each key in lockstep, so both
            // registrations must survive. Two other threads fire held keys in lockstep before any
            // handler exists, so both fires must be held and later replayed.
            var keys = Enumerable.Range(0, 2000).Select(i => "k" + i).ToArray();
            using var together = new Barrier(2);
            await Task.WhenAll(Task.Run(Register), Task.Run(Register));
            await Task.WhenAll(Task.Run(Hold), Task.Run(Hold));
            foreach (var k in keys)
            {
                await events.FireAsync(k, 1);
                // Registering on a held key replays what was held for it, so both held fires of
                // each key are expected to reach this one handler.
                events.On<int>("h", "held" + k, _ => Task.FromResult(Interlocked.Increment(ref replayed) > 0));
            }
            for (int i = 0; i < 50 && replayed < fired; i++)
            {
                await Task.Delay(20);
            }
            // fired grows by 2 per key, because two registrations each handle the single fire.
            // replayed grows by 2 per key from the two held fires.
            Assert.Equal((2 * keys.Length, 2 * keys.Length), (fired, replayed));

            void Register()
            {
                foreach (var k in keys)
                {
                    // The barrier releases both threads together for each key, which makes their
                    // calls race.
                    together.SignalAndWait();
                    events.On<int>("h", k, _ => Task.FromResult(Interlocked.Increment(ref fired) > 0));
                }
            }
            async Task Hold()
            {
                foreach (var k in keys)
                {
                    together.SignalAndWait();
                    await events.FireAsync("held" + k, 1);
                }
            }
        }

        [Fact]
        public async Task RemoveEvent_by_key_and_by_handler()
        {
            int a = 0, b = 0;
            Func<int, Task<bool>> handlerA = _ => Task.FromResult(++a > 0);
            events.On("a", "k", handlerA).On<int>("b", "k", _ => Task.FromResult(++b > 0));
            // Removing by handler drops only that delegate; removing by key then drops the rest,
            // and HasRegister turns false.
            events.RemoveEvent("k", handlerA);
            await events.FireAsync("k", 1);
            Assert.Equal((0, 1), (a, b));
            events.RemoveEvent("k");
            Assert.False(events.HasRegister("k"));
        }

        [Fact]
        public async Task A_failing_handler_is_tried_three_times_and_the_next_still_runs()
        {
            int tries = 0, next = 0;
            events.On<int>("bad", "k", _ => { tries++; throw new InvalidOperationException(); }).On<int>("next", "k", _ => Task.FromResult(++next > 0));
            await events.FireAsync("k", 1);
            // The throwing handler is called three times in all, and the next handler still runs
            // once.
            Assert.Equal((3, 1), (tries, next));
        }

        [Fact]
        public async Task A_handler_of_another_data_type_stops_the_fire()
        {
            int next = 0;
            events.On<string>("text", "k", _ => Task.FromResult(true)).On<int>("next", "k", _ => Task.FromResult(++next > 0));
            // A string handler that receives int data throws InvalidCastException out of
            // FireAsync, and the handlers after it are never reached.
            await Assert.ThrowsAsync<InvalidCastException>(() => events.FireAsync("k", 1));
            Assert.Equal(0, next);
        }

        /// <summary>
        /// Negative data fails and is retried; it counts the calls and the most that run at once.
        /// </summary>
        private class Worker(EventService events, int maxThreadCount) : EventQueueBackgroundService<int>(events, NullLogger.Instance)
        {
            /// <summary>
            /// Counts calls in progress. It is raised before the delay and lowered after it, so
            /// MostAtOnce records the peak overlap.
            /// </summary>
            private int running;
            public readonly ConcurrentQueue<int> Fired = new();
            public int MostAtOnce, Saved;
            public override string Name => "worker";
            public override string EventKey => "queue";
            public override int MaxThreadCount => maxThreadCount;

            protected override async Task FireAsync(EventData<int> data)
            {
                var now = Interlocked.Increment(ref running);
                MostAtOnce = Math.Max(MostAtOnce, now);
                Fired.Enqueue(data.Data);
                await Task.Delay(150);
                Interlocked.Decrement(ref running);
                // Negative data goes back through RetryAsync after the counter has been lowered,
                // so each retry counts as a new call.
                if (data.Data < 0)
                {
                    await RetryAsync(data);
                }
            }

            /// <summary>
            /// Counts the saves instead of persisting anything.
            /// </summary>
            public override Task SaveQueueAsync() => Task.FromResult(++Saved);

            public async Task WaitForAsync(int count)
            {
                // Waits up to about five seconds until at least count calls have arrived and none
                // is in progress.
                for (int i = 0; i < 100 && (Fired.Count < count || running > 0); i++)
                {
                    await Task.Delay(50);
                }
            }
        }

        [Fact]
        public async Task Queue_hands_fired_data_to_FireAsync_within_MaxThreadCount()
        {
            // Two slots: five items of 150 ms each must overlap at most two at a time, and all
            // five must arrive in any order.
            var worker = new Worker(events, 2);
            foreach (var data in new[] { 1, 2, 3, 4, 5 })
            {
                await events.FireAsync("queue", data);
            }
            await worker.WaitForAsync(5);
            Assert.Equal([1, 2, 3, 4, 5], worker.Fired.Order());
            Assert.Equal(2, worker.MostAtOnce);
        }

        [Fact]
        public async Task Queue_retries_until_MaxTryCount()
        {
            var worker = new Worker(events, 1);
            await events.FireAsync("queue", -1);
            await worker.WaitForAsync(3);
            // The extra half second gives a fourth try the time to appear; exactly three tries are
            // expected.
            await Task.Delay(500);
            Assert.Equal([-1, -1, -1], worker.Fired);
        }

        [Fact]
        public async Task StopAsync_saves_the_queue_only_when_items_remain()
        {
            // A worker on a fresh EventService has nothing queued, so stopping it saves nothing.
            var idle = new Worker(new EventService(NullLogger<EventService>.Instance), 1);
            await idle.StopAsync(CancellationToken.None);
            Assert.Equal(0, idle.Saved);

            var busy = new Worker(events, 1);
            foreach (var data in new[] { 1, 2, 3 })
            {
                await events.FireAsync("queue", data);
            }
            // With one slot and 150 ms per item, items are still queued at stop, and exactly one
            // save happens.
            await busy.StopAsync(CancellationToken.None);
            Assert.Equal(1, busy.Saved);
        }
    }
}
