/*
 * Produces a dynamic-search QueryModel that expresses a filter.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;

namespace SCM.WMS7.Service.Common.Processor
{
    /// <summary>
    /// 过滤器
    /// </summary>
    public interface IFilter
    {
        QueryModel GenerateFilter();
    }
}
