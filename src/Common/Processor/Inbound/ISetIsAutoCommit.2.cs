namespace SCM.WMS7.Service.Common.Processor.Inbound
{
    /// <summary>
    /// 检查是否自动提交总量，默认不自动提交
    /// </summary>
    public interface ISetIsAutoCommit
    {
        /// <summary>
        /// 设定自动提交总量
        /// </summary>
        void SetIsAutoCommit(bool isAutoCommit);
    }
}
