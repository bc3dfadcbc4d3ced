namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 请求取消业务处理接口
    /// </summary>
    public interface IRequestCancelProcessor<T>
    {
        /// <summary>
        /// 取消请求
        /// </summary>
        void Cancel(T request);
    }
}
