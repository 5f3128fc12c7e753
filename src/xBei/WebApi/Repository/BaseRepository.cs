/*
 * Stores an AutoMapper mapper and a logger from the primary constructor in protected fields for
 * derived repositories, adding no behaviour of its own.
 */
using AutoMapper;

using Microsoft.Extensions.Logging;

namespace net.xBei.WebApi.Repository
{
    /// <summary>
    /// 基础仓库，内部依赖自动映射工具<seealso cref="IMapper"/>和控制器日志记录工具<seealso cref="ILogger"/>
    /// </summary>
    public abstract class BaseRepository(IMapper mapper, ILogger logger) : IRepository
    {
        #region 可用的私有变量

        protected readonly IMapper mapper = mapper;
        protected readonly ILogger logger = logger;

        #endregion
    }
}
