/*
 * Declares a Cancel method taking a request of type T.
 */
namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 取消请求请求接口
    /// </summary>
    public interface IRequestCancelProcessor<T>
    {
        void Cancel(T request);
    }
}
