using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 上架策略执行顺序
    /// </summary>
    public interface IPutawayStrategySortService
    {
        /// <summary>
        /// 获取上架策略执行顺序列表
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        List<putaway_strategy_sort> Search(SearchParameters searchParameters);

        /// <summary>
        /// 获取上架策略执行顺序编辑DTO
        /// </summary>
        /// <param name="putawayStrategyId">上架策略Id</param>
        /// <param name="lineId">DTL_ID</param>
        PutawayStrategySortEditDTO GetEditDtoById(string putawayStrategyId, decimal lineId);

        /// <summary>
        /// 新建上架策略执行顺序
        /// </summary>
        /// <param name="editDto">编辑DTO</param>
        void Create(PutawayStrategySortEditDTO editDto);

        /// <summary>
        /// 编辑上架策略执行顺序
        /// </summary>
        /// <param name="editDto">编辑DTO</param>
        void Edit(PutawayStrategySortEditDTO editDto);

        /// <summary>
        /// 删除上架策略执行顺序
        /// </summary>
        /// <param name="putawayStrategyId">上架策略Id</param>
        /// <param name="lineIds">DTL_ID列表</param>
        void Delete(string putawayStrategyId, List<decimal> lineIds);
    }
}
