/*
 * The API response envelope: a success flag, a code and a message, with a generic subclass that
 * adds a data payload.
 */
namespace net.xBei.Models.json
{
    /// <summary>
    /// 接口响应
    /// </summary>
    public class ResponseData
    {
        public bool Success { get; set; }
        public int Code { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// 带数据的接口响应
    /// </summary>
    public class ResponseData<T> : ResponseData
    {
        public T Data { get; set; }

        /// <summary>
        /// Builds a failed response; Data keeps its default value.
        /// </summary>
        public static ResponseData<T> Error(string message, int code)
        {
            return new ResponseData<T> { Success = false, Message = message, Code = code };
        }
    }
}
