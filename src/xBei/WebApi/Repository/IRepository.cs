namespace net.xBei.WebApi.Repository
{
    /// <summary>
    /// 仓库
    /// </summary>
    public interface IRepository
    {
    }

    /// <summary>
    /// 自动注册的仓库
    /// </summary>
    public interface IAutoRegisterRepository
    {
    }
}
