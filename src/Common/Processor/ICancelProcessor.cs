namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 回退处理器
    /// </summary>
    public interface ICancelProcessor
    {
        /// <summary>
        /// 取消指定ID
        /// </summary>
        /// <param name="id"></param>
        void Cancel(string id);
    }
}
