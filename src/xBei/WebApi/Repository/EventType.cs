namespace net.xBei.WebApi.Repository
{
    /// <summary>
    /// 事件服务类型
    /// </summary>
    public enum EventServiceType
    {
        /// <summary>
        /// 类
        /// </summary>
        Class,
        /// <summary>
        /// 函数
        /// </summary>
        Function,
    }

    /// <summary>
    /// 空事件类
    /// </summary>
    public class EmptyEvent : IEventData
    {

    }
}
