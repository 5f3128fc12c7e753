/*
 * Writes the timing records that ApiTimerFilter publishes under its event key to the log, one
 * information entry per record. The base queue service subscribes through the shared EventService
 * and passes each queued item to FireAsync.
 */
using net.xBei.WebApi.Filters;
using net.xBei.WebApi.Repository;

namespace example
{
    /// <summary>
    /// 把ApiTimerFilter的计时写到日志
    /// </summary>
    public class ApiTimingQueue(EventService eventService, ILogger<ApiTimingQueue> logger)
        : EventQueueBackgroundService<ApiTimerFilter.EventData>(eventService, logger)
    {
        public override string Name => nameof(ApiTimingQueue);
        /// <summary>
        /// This must equal the filter's key or nothing arrives. Program's ready check asks
        /// EventService whether this same key has a registration.
        /// </summary>
        public override string EventKey => ApiTimerFilter.EventKey;

        protected override Task FireAsync(EventData<ApiTimerFilter.EventData> data)
        {
            var timing = data.Data;
            Logger.LogInformation("[{Service}] {Controller}.{Action} ({Route}) {Start:O} 用时 {Elapsed} ms",
                timing.Service, timing.Controller, timing.Action, timing.Route, timing.Start, timing.Elapsed.TotalMilliseconds);
            return Task.CompletedTask;
        }
    }
}
