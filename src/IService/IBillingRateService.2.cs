using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 计费费率BillingRateSerive接口
    /// </summary>
    public interface IBillingRateService
    {
        /// <summary>
        ///  查询计费费率
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns>返回计费费率集合</returns>
        List<BillingRateQueryDTO> GetBillingRateQueryDTOByParam(SearchParameters searchParameters);
        /// <summary>
        /// 查询计费费率明细
        /// </summary>
        /// <param name="searchParameters">查询条件</param>
        /// <returns>返回计费费率明细集合</returns>
        List<BillingRateDetailQueryDTO> GetBillingRateDetailQueryDTOByParam(SearchParameters searchParameters);
        /// <summary>
        /// 通过 动态查询/查询框 查找计费费率
        /// </summary>
        /// <param name="searchParameters">动态查询/查询框</param>
        /// <returns>计费费率集合</returns>
        List<BillingRateQueryDTO> GetBillingRateByParam(SearchParameters searchParameters);
    }
}
