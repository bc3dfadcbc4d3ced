/*
 * Declares recording of terminal operations and their statistics: creating a record, searching
 * records by SearchParameters or by QueryModel, tagging records that were already found, and
 * creating statistics. Both create members return a string, and tagging takes record guids as
 * strings.
 */
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Custom;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    public interface ITerminalOperateService
    {
        /// <summary>
        /// Returns a string for the created record.
        /// </summary>
        string Create(TerminalOperateEditDTO editDto);

        /// <summary>
        /// 根据查询条件查询终端操作记录
        /// </summary>
        /// <param name="queryparameters"></param>
        /// <returns></returns>
        List<TerminalOperateQueryDTO> SearchTerminalOperateRecord(SearchParameters queryparameters);

        /// <summary>
        /// 更新查询过终端操作记录为后续统计查询的依据。
        /// </summary>
        /// <param name="recordGuids">已经查询找到的记录集合</param>
        /// <returns></returns>
        void UpdateTerminalOperateRecordTag(List<string> recordGuids);

        /// <summary>
        /// 创建终端操作记录统计
        /// </summary>
        string CreateTerminalOperateStatistics(TerminalOperateStatisticsEditDTO editDto);

        /// <summary>
        /// 查询终端操作记录
        /// </summary>
        /// <param name="search"></param>
        /// <returns></returns>
        List<terminal_operate_record> QuerySearch(QueryModel search);

        /// <summary>
        /// Returns the same entity type as QuerySearch, but filtered by SearchParameters instead of
        /// a QueryModel.
        /// </summary>
        List<terminal_operate_record> Search(SearchParameters search);
    }
}
