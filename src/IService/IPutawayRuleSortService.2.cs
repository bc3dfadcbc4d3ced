using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 上架推荐规则执行顺序
    /// </summary>
    public interface IPutawayRuleSortService
    {
        /// <summary>
        /// 获取上架推荐规则执行顺序列表
        /// </summary>
        /// <param name="searchParameters">查询参数</param>
        List<putaway_rule_sort> Search(SearchParameters searchParameters);

        /// <summary>
        /// 获取上架推荐规则执行顺序编辑DTO
        /// </summary>
        /// <param name="guId">主键</param>
        PutawayRuleSortEditDTO GetEditDtoById(string guId);

        /// <summary>
        /// 新建上架推荐规则执行顺序
        /// </summary>
        /// <param name="editDto">编辑DTO</param>
        void Create(PutawayRuleSortEditDTO editDto);

        /// <summary>
        /// 编辑上架推荐规则执行顺序
        /// </summary>
        /// <param name="editDto">编辑DTO</param>
        void Edit(PutawayRuleSortEditDTO editDto);

        /// <summary>
        /// 删除上架推荐规则执行顺序
        /// </summary>
        /// <param name="guIds">主键列表</param>
        void Delete(List<string> guIds);
    }
}
