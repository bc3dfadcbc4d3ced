using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 耗材记录服务接口
    /// </summary>
    public interface IConsumablesHistoryService
    {
        /// <summary>
        /// 查询耗材记录列表（查询条件包含基础表所有字段，不支持两张表的联合查询）
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<consumables_history> Search(SearchParameters searchParameters);

        /// <summary>
        /// 前端查询列表数据(查询试图v_consumables_history视图数据)
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<v_consumables_history> QuerySearchV(QueryModel search);

        /// <summary>
        /// 前端查询列表数据(只查询consumables_history基础数据)
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<consumables_history> QuerySearch(QueryModel search);

        /// <summary>
        /// 获取耗材记录详情
        /// </summary>
        /// <param name="id">主键</param>
        /// <returns></returns>
        consumables_history Get(string id);

        /// <summary>
        /// 创建
        /// </summary>
        /// <param name="entity"></param>
        string Create(ConsumablesHistoryEditDTO entity);

        /// <summary>
        /// 编辑
        /// </summary>
        /// <param name="entity"></param>
        void Edit(ConsumablesHistoryEditDTO entity);
    }
}
