namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 请求业务处理接口
    /// （一般用于继承Dtos 中的BaseRequest请求）
    /// </summary>
    public interface IRequestProcessor<T>
    {
        /// <summary>
        /// 执行请求
        /// </summary>
        void Exceute(T request);
    }
}
