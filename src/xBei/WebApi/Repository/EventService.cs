/*
 * An in-process publish/subscribe hub keyed by string event keys, plus a queued background worker
 * that subscribes to it. Handlers are stored per key as Event<T> objects. FireAsync calls each
 * handler in registration order, with up to three attempts. When no handler is registered, the
 * data is buffered and replayed once On registers that key. EventQueueBackgroundService<T>
 * registers itself in its constructor; its handler queues the data and starts a hosted loop that
 * passes queued items to the subclass's FireAsync, with at most MaxThreadCount running at once.
 */
#nullable enable
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using net.xBei.Helper;

namespace net.xBei.WebApi.Repository
{
    public class EventService
    {
        /// <summary>
        /// Cached result of the Services getter; every On and RemoveEvent call resets it to null so
        /// the next read rebuilds it.
        /// </summary>
        private IEnumerable<IEventService>? services;

        private readonly Microsoft.Extensions.Logging.ILogger<EventService> logger;
        /// <summary>
        /// Registered Event&lt;T&gt; objects per event key, held as object so that handlers with
        /// different T share one dictionary; each list is locked whenever it is changed or copied.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<object>> events = new();
        /// <summary>
        /// Data fired for keys that had no handler, kept per key until On registers that key and
        /// replays it.
        /// </summary>
        private readonly ConcurrentDictionary<string, List<object>> eventList = new();

        public EventService(
            Microsoft.Extensions.Logging.ILogger<EventService> logger
            )
        {
            this.logger = logger;
            logger.LogInformation("{Datetime} EventService 启动", DateTime.UtcNow);
        }

        public IEnumerable<IEventService> Services
        {
            get
            {
                if (this.services != null)
                {
                    return this.services;
                }
                List<IEventService> services = new List<IEventService>();
                // Reads the Service property by reflection because the lists hold Event<T> of
                // varying T. Function-type events leave the service field unset, so they are
                // skipped, as is any item whose read throws.
                foreach (var item in events.Values.SelectMany(i => i).Where(i => i != null))
                {
                    try
                    {
                        IEventService? service = item.GetType().GetProperty("Service")?.GetValue(item) as IEventService;
                        if (service == null)
                        {
                            continue;
                        }
                        services.Add(service);
                    }
                    catch
                    {

                    }
                }
                this.services = services;
                return services;
            }
        }

        internal EventService On<T>(Event<T> eventHandler)
        {
            this.services = null;
            // One list per key, locked while it changes or FireAsync copies it.
            var eventBinds = this.events.GetOrAdd(eventHandler.EventKey, _ => new List<object>());
            lock (eventBinds)
            {
                eventBinds.Add(eventHandler);
            }
            logger.LogInformation("EventService 注册 {EventName}（{EventKey}）", eventHandler.Name, eventHandler.EventKey);
            // A cheap check before TryRemove. Buffered data is replayed only once, because
            // TryRemove takes the whole list out of the dictionary.
            if (this.eventList.IsEmpty)
            {
                return this;
            }
            if (!this.eventList.TryRemove(eventHandler.EventKey, out List<object>? dataList))
            {
                return this;
            }
            logger.LogInformation("EventService {EventName} （{EventKey}）有历史触发", eventHandler.Name, eventHandler.EventKey);
            lock (dataList)
            {
                foreach (var data in dataList)
                {
                    // Replays run on the thread pool, so On returns before they finish; a cast or
                    // handler failure is logged inside the task.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // FireAsync delivers the replayed data to every handler now bound to
                            // the key, not only to the one just added.
                            await this.FireAsync(eventHandler.EventKey, (T)data);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "EventService 触发 {EventName}（{EventKey}） 失败", eventHandler.Name, eventHandler.EventKey);
                        }
                    });
                }
            }
            return this;
        }

        public EventService On<T>(string eventName, string eventKey, Func<T, Task<bool>> handler)
            => On(new Event<T>(eventName, eventKey, handler));

        /// <summary>
        /// Drops every handler for the key at once. Clearing the removed list does not affect an
        /// array that a running FireAsync has already copied from it.
        /// </summary>
        public EventService RemoveEvent(string eventKey)
        {
            this.services = null;
            if (!this.events.ContainsKey(eventKey))
            {
                return this;
            }
            if (!this.events.TryRemove(eventKey, out List<object>? eventBinds))
            {
                return this;
            }
            eventBinds?.Clear();
            return this;
        }

        public EventService RemoveEvent<T>(string eventKey, Func<T, Task<bool>> handler)
        {
            this.services = null;
            if (!this.events.ContainsKey(eventKey))
            {
                return this;
            }
            if (!this.events.TryGetValue(eventKey, out List<object>? eventBinds))
            {
                return this;
            }

            if (eventBinds == null)
            {
                return this;
            }
            lock (eventBinds)
            {
                // Removes at most one matching handler and then breaks, which also keeps the
                // foreach from continuing over a list it has just changed.
                foreach (object data in eventBinds)
                {
                    // The argument must be the same delegate that was passed to On for Equals to hold.
                    if (data is Event<T> tEvent
                        && tEvent.ServiceType == EventServiceType.Function
                        && tEvent.Handler.Equals(handler)
                        )
                    {
                        eventBinds.Remove(data);
                        logger.LogInformation("注销事件：{eventName}", eventKey);
                        break;
                    }
                }
            }
            // An emptied list drops the key, so HasRegister then reports false and later FireAsync
            // calls for the key buffer their data instead.
            if (eventBinds.Count == 0)
            {
                this.events.TryRemove(eventKey, out _);
            }
            return this;
        }

        public bool HasRegister(string eventKey)
        {
            return this.events.ContainsKey(eventKey);
        }

        public async Task FireAsync<T>(string eventKey, T data)
        {
            if (this.events.TryGetValue(eventKey, out List<object>? eventBinds))
            {
                object[] items;
                lock (eventBinds)
                {
                    // Copying under the lock lets the handlers run without holding it, so a
                    // handler may itself call On or RemoveEvent for this key.
                    items = eventBinds.ToArray();
                }
                foreach (var item in items)
                {
                    // Up to three attempts per handler. The bool result is not checked; only an
                    // exception leads to another attempt.
                    for (int t = 0; t < 3; t++)
                    {
                        try
                        {
                            // A handler registered with a different T fails this cast with
                            // InvalidCastException.
                            await ((Event<T>)item).Handler(data);
                            break;
                        }
                        catch (InvalidCastException ex)
                        {
                            logger.LogError(ex, "EventService 触发 {eventName} 失败： 数据类型不匹配，需要：{typeName}"
                                , eventKey
                                , item.GetType().GetProperty("EventDataType")?.GetValue<Type>(item)?.FullName ?? ex.Message
                                );
                            // Rethrowing ends FireAsync, so handlers after this one are not
                            // called; an InvalidCastException thrown inside a handler takes the
                            // same path.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            logger.LogError(ex, "EventService 触发 {eventName} [{times}] 失败", eventKey, t);
                            // Waits 0, 300 and 600 ms after the first, second and third failures;
                            // after the third failure the loop moves on to the next handler.
                            await Task.Delay(300 * t);
                        }
                    }
                }
                return;
            }
            logger.LogWarning("EventService 触发 {eventName} 失败 -- 没有对应的事件。{data}", eventKey, JsonHelper.ToJson(data));
            // Buffered per key; On replays and removes this list when a handler for the key is
            // registered.
            var dataList = this.eventList.GetOrAdd(eventKey, _ => new List<object>());
            lock (dataList)
            {
                dataList.Add(data);
            }
        }
    }

    /// <summary>
    /// Registration record pairing a key and a name with a typed handler. ServiceType tells whether
    /// it came from an IEventService (Class) or from a bare delegate (Function).
    /// </summary>
    internal class Event<T>
    {
        private readonly IEventService service;
        public IEventService Service => service;
        public EventServiceType ServiceType { get; }
        public Event(IEventService service, Func<T, Task<bool>> handler)
        {
            this.service = service;
            this.Name = service.Name;
            this.EventKey = service.EventKey;
            this.Handler = handler;
            this.ServiceType = EventServiceType.Class;
            this.EventDataType = typeof(T);
        }

        /// <summary>
        /// Function-type registration: the service field stays null, so Service returns null for
        /// these records.
        /// </summary>
        public Event(string eventName, string eventKey, Func<T, Task<bool>> handler)
        {
            this.Name = eventName;
            this.EventKey = eventKey;
            this.Handler = handler;
            this.ServiceType = EventServiceType.Function;
            this.EventDataType = typeof(T);
        }
        public Type EventDataType { get; private set; }
        public Func<T, Task<bool>> Handler { get; }
        public string Name { get; }
        public string EventKey { get; }
    }

    /// <summary>
    /// A queued item together with the number of failed attempts so far, which RetryAsync counts
    /// up.
    /// </summary>
    public class EventData<T>
    {
        public T? Data { get; set; }
        public int Times { get; set; }
    }

    /// <summary>
    /// Base for a hosted worker that receives events through EventService, queues them, and
    /// processes each one with the subclass's FireAsync.
    /// </summary>
    public abstract class EventQueueBackgroundService<T> : BackgroundService, IEventService
    {
        private readonly ConcurrentQueue<EventData<T>> queue = new();
        /// <summary>
        /// Maps a slot number to the last task started in that slot. RunTask reuses finished slots,
        /// so the slot count grows only with the peak number of tasks running at once.
        /// </summary>
        private readonly ConcurrentDictionary<int, Task?> tasks = new();

        private readonly Microsoft.Extensions.Logging.ILogger logger;
        /// <summary>
        /// Set before each StartAsync call and cleared when the loop ends, so an event arriving
        /// while the loop is idle starts it again.
        /// </summary>
        protected bool isRunning = false;
        protected virtual int MillisecondsDelay { get; } = 100;
        public virtual int MaxThreadCount { get; } = 1;
        protected virtual int MaxTryCount { get; } = 3;

        public abstract string Name { get; }
        public abstract string EventKey { get; }

        protected EventQueueBackgroundService(
            EventService eventService,
            Microsoft.Extensions.Logging.ILogger logger
            )
        {
            this.EventService = eventService;
            this.logger = logger;
            // Registering here means any data fired for EventKey before this service existed is
            // replayed at once through this handler.
            eventService.On(new Event<T>(this, async (T data) =>
            {
                bool enqueued = this.Enqueue(data);
                if (!isRunning)
                {
                    isRunning = true;
                    await StartAsync(CancellationToken.None);
                }
                return enqueued;
            }));
            // The queue reload runs on the pool after a short delay, outside the constructor; the
            // default ReloadQueueAsync does nothing.
            _ = Task.Run(async () =>
            {
                await Task.Delay(100);
                logger.LogInformation("[{Name}]加载任务队列...", this.Name);
                await ReloadQueueAsync();
                logger.LogInformation("[{Name}]加载任务队列完成", this.Name);
            });
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // The loop ends as soon as the queue is empty. Later enqueues restart it through
            // StartAsync with isRunning set; one that came while the loop was ending restarts it here.
            while (!stoppingToken.IsCancellationRequested && !queue.IsEmpty)
            {
                IEnumerable<Task> taskList = this.GetRunningTaskList();
                // With the default MaxThreadCount of 1, each dequeued item's task must finish
                // before the next one starts, so items run one at a time.
                if (taskList.Count() >= MaxThreadCount)
                {
                    await Task.WhenAny(taskList);
                    taskList = this.GetRunningTaskList();
                    await Task.Delay(MillisecondsDelay, stoppingToken);
                }
                if (queue.TryDequeue(out EventData<T>? data))
                {
                    // stoppingToken only keeps the task from starting; FireAsync itself receives
                    // no token.
                    Task task = Task.Run(async () =>
                    {
                        await FireAsync(data);
                    }, stoppingToken);
                    RunTask(task);
                }
                await Task.Delay(MillisecondsDelay, stoppingToken);
            }
            isRunning = false;
            // Covers an item queued after the while check but before isRunning was cleared: its
            // enqueuer saw isRunning still true and so did not start the loop.
            if (!stoppingToken.IsCancellationRequested && !queue.IsEmpty && !isRunning)
            {
                isRunning = true;
                _ = StartAsync(CancellationToken.None);
            }
        }

        private int GetRunningTaskCount()
        {
            int count = 0;
            foreach (var item in this.tasks)
            {
                if (item.Value != null && !item.Value.IsCompleted)
                {
                    count++;
                }
            }
            return count;
        }

        private IEnumerable<Task> GetRunningTaskList()
        {
            var list = new List<Task>();
            foreach (var item in this.tasks)
            {
                if (item.Value != null && !item.Value.IsCompleted)
                {
                    list.Add(item.Value);
                }
            }
            return list;
        }

        private void RunTask(Task task)
        {
            // Example: with slots {0: completed, 1: running}, the new task goes in slot 0. With
            // both running it goes in slot 2, since the keys run from 0 to Count-1.
            foreach (var item in this.tasks)
            {
                if (item.Value == null || item.Value.IsCompleted)
                {
                    this.tasks[item.Key] = task;
                    return;
                }
            }
            this.tasks.TryAdd(this.tasks.Count, task);
        }

        protected abstract Task FireAsync(EventData<T> data);
        public virtual async Task ReloadQueueAsync()
        {
            await Task.Delay(0);
        }
        public virtual async Task SaveQueueAsync()
        {
            await Task.Delay(0);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            logger.LogInformation("[{Name}]停止监听...", Name);
            // Only a non-empty queue is handed to SaveQueueAsync, which does nothing unless a
            // subclass overrides it.
            if (!this.queue.IsEmpty)
            {
                logger.LogInformation("[{Name}]保存任务队列", Name);
                await SaveQueueAsync();
            }
            logger.LogInformation("[{Name}]停止监听", Name);
            await base.StopAsync(cancellationToken);
        }

        /// <summary>
        /// Its result becomes the bool returned by the handler registered in the constructor.
        /// </summary>
        protected virtual bool Enqueue(T data)
        {
            this.queue.Enqueue(new EventData<T>
            {
                Data = data,
                Times = 0
            });
            return true;
        }

        protected async Task RetryAsync(EventData<T> eventData)
        {
            // With MaxTryCount 3, an item is requeued after 100 ms on its first failure and after
            // 200 ms on its second, and dropped on its third, so it runs at most three times.
            eventData.Times++;
            if (eventData.Times >= MaxTryCount)
            {
                return;
            }
            await Task.Delay(MillisecondsDelay * eventData.Times);
            queue.Enqueue(eventData);
            if (!isRunning)
            {
                isRunning = true;
                _ = this.StartAsync(CancellationToken.None);
            }
        }

        protected ConcurrentQueue<EventData<T>> Queue => queue;
        protected Microsoft.Extensions.Logging.ILogger Logger
            => this.logger;
        public int ThreadCount
            => GetRunningTaskCount();
        public int TaskCount
            => this.queue.Count;

        protected EventService EventService { get; }
    }
}
