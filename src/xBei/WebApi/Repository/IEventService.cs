namespace net.xBei.WebApi.Repository
{
    /// <summary>
    /// 事件服务
    /// </summary>
    public interface IEventService
    {
        string Name { get; }
        string EventKey { get; }
    }

    /// <summary>
    /// 事件数据
    /// </summary>
    public interface IEventData
    {
    }
}
