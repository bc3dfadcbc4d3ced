namespace SCM.WMS7.Service.Inbound
{
    /// <summary>
    /// 质检处理数据准备
    /// </summary>
    public interface IQcProcessProvider
    {
        /// <summary>
        /// 准备处理数据
        /// </summary>
        void LoadProcessData();
    }
}
