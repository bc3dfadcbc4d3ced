/*
 * Declares recording and querying of terminal operation records. Records are created one at a
 * time, read through SearchParameters or a QueryModel, and marked as counted in batches by guid,
 * and statistics records are created separately.
 */
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// The explicit public modifiers, which C# 8 allows on interface members, leave the members
    /// public as they would be anyway.
    /// </summary>
    public interface ITerminalOperateService
    {
        /// <summary>
        /// 记录终端操作记录
        /// </summary>
        public string Create(TerminalOperateEditDTO editDto);
        /// <summary>
        /// 查询用户终端操作记录
        /// </summary>
        public List<TerminalOperateQueryDTO> SearchTerminalOperateRecord(SearchParameters queryparameters);
        /// <summary>
        /// 批量更新终端操作记录为已统计状态
        /// </summary>
        public void UpdateTerminalOperateRecordTag(List<string> recordGuids);            
        /// <summary>
        /// 创建终端操作统计记录
        /// </summary>
        public string CreateTerminalOperateStatistics(TerminalOperateStatisticsEditDTO editDto);
        /// <summary>
        /// 根据指定查询对象获取
        /// </summary>
        /// <returns></returns>
        List<terminal_operate_record> QuerySearch(QueryModel search);
        /// <summary>
        /// 根据指定查询对象获取
        /// </summary>
        /// <returns></returns>
        List<terminal_operate_record> Search(SearchParameters search);
    }
}
