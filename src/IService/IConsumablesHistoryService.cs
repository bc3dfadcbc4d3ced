using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// 耗材历史服务接口
    /// </summary>
    public interface IConsumablesHistoryService
    {
        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="searchParameters"></param>
        /// <returns></returns>
        List<consumables_history> Search(SearchParameters searchParameters);

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<v_consumables_history> QuerySearchV(QueryModel search);

        /// <summary>
        /// 查询
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<consumables_history> QuerySearch(QueryModel search);

        /// <summary>
        /// 获取耗材历史
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        consumables_history Get(string id);

        /// <summary>
        /// 新建耗材历史
        /// </summary>
        /// <param name="entity"></param>
        string Create(ConsumablesHistoryEditDTO entity);

        /// <summary>
        /// 编辑耗材历史
        /// </summary>
        /// <param name="entity"></param>
        void Edit(ConsumablesHistoryEditDTO entity);

    }
}
