using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{

    /// <summary>
    /// Contract for lpn location-use rules. Each rule is keyed by its guid.
    /// </summary>
    public interface ILpnLocUsedService
    {
        /// <summary>
        /// 查询托盘位置策略
        /// </summary>
        /// <param name="searchParameters">网格参数基础参数实体类</param>
        /// <returns></returns>
        List<lpn_loc_used> Search(SearchParameters searchParameters);

        /// <summary>
        /// 通过条件查询单个托盘位置策略
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        lpn_loc_used Get(string guid);

        /// <summary>
        /// 新增一个托盘位置策略
        /// </summary>
        /// <param name="rule"></param>
        void Create(LpnLocUsedEditDTO rule);

        /// <summary>
        /// 编辑一个托盘位置策略
        /// </summary>
        /// <param name="rule"></param>
        void Edit(LpnLocUsedEditDTO rule);

        /// <summary>
        /// 删除一个托盘位置策略
        /// </summary>
        /// <param name="guid"></param>
        void Delete(string guid);
    }
}
