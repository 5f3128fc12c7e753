/*
 * Awaits a task that produces a response and substitutes a fallback when the task's result is
 * null.
 */
using net.xBei.Models.json;

namespace net.xBei.Helper
{
    public static class FlowHelper
    {
        /// <summary>
        /// 返回任务的结果，结果为null时返回<paramref name="whenEmpty"/>
        /// </summary>
        public static async Task<ResponseData<T>> IsEmptyAsync<T>(Task<ResponseData<T>> task, ResponseData<T> whenEmpty)
        {
            // A faulted task still throws here; only a null result is replaced.
            return await task ?? whenEmpty;
        }
    }
}
