using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 生产线服务接口
    /// </summary>
    public interface IProductLineServiceService
    {
        /// <summary>
        /// 根据查询条件获取生产线
        /// </summary>
        /// <param name="searchParameters">搜索参数</param>
        /// <returns>生产线查询DTO集合</returns>
        List<ProductionLineQueryDTO> GetProductLine(SearchParameters searchParameters);

        /// <summary>
        /// 根据生产线ID获取生产线
        /// </summary>
        /// <param name="productionLineId">生产线ID</param>
        /// <returns>生产线记录</returns>
        production_line Get(string productionLineId);

        /// <summary>
        /// 根据生产线ID集合获取生产线
        /// </summary>
        /// <param name="productionLineIds">生产线ID集合</param>
        /// <returns>生产线记录集合</returns>
        List<production_line> Get(IEnumerable<string> productionLineIds);
    }
}
