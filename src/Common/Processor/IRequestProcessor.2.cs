namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 执行请求接口
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public interface IRequestProcessor<T>
    {
        /// <summary>
        /// Execution counterpart of IRequestCancelProcessor for the same request type.
        /// </summary>
        void Exceute(T request);
    }
}
