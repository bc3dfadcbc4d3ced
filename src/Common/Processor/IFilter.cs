using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 查询过滤器（用于动态生产查询条件）
    /// </summary>
    public interface IFilter
    {
        /// <summary>
        /// 生产查询条件
        /// </summary>
        QueryModel GenerateFilter();
    }
}
