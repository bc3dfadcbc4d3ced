using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.ServiceModel;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Common;
using SCM.WMS7.DTO.Api;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Contract for count (arrange) orders. The batch actions (save, cancel, confirm, delete, split
    /// cancel) take a list of order ids and return List&lt;SyncResult&gt;, so their outcome is read
    /// from that list. CancelAllocation is the exception: it takes a single SearchParameter instead
    /// of ids. Several methods share DTO types. GetinvArrangewhD returns the same
    /// List&lt;InvArrangeWhDetailQueryDTO&gt; that SaveInvArrangeDetail accepts.
    /// GetArrangeDetailEdit returns the List&lt;InvArrangeDetailEDQueryDTO&gt; that
    /// SaveInvArrangeDetailHistory accepts. GetArrDetailHistoryQueryDtoList returns the history
    /// rows that SaveDetailHistory and DetailHistoryUpdate both accept. Changing one of these DTOs
    /// therefore affects both its producer and its consumer. Save and update methods report back
    /// through a string, not a SyncResult list.
    /// </summary>
    [ServiceContract]
    public interface IInvArrangeService
    {
        /// <summary>
        /// 查询盘点单
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<InvArrangeQueryDTO> SearchInvArrangeOrder(SearchParameters seachParameters);

        /// <summary>
        ///  获取盘点单编辑DTO
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        InvArrangeEditDTO GetInvArrangeEditDTOById(string id);

        /// <summary>
        /// 新增盘点单
        /// </summary>
        /// <param name="adto"></param>
        /// <returns></returns>
        string AddInvArrangeOrder(InvArrangeEditDTO adto);

        /// <summary>
        ///  明细查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<InvArrangeDetailQueryDTO> GetArrDetailQueryDtoList(SearchParameters seachParameters);

        /// <summary>
        ///  历史明细查询
        /// </summary>
        /// <param name="seachParameters"></param>
        /// <returns></returns>
        List<InvArrangeDetailHistoryQueryDTO> GetArrDetailHistoryQueryDtoList(SearchParameters seachParameters);

        /// <summary>
        /// 动态触发明细
        /// </summary>
        /// <param name="InvArrangeDto"></param>
        /// <returns></returns>
        List<InvArrangeWhDetailQueryDTO> GetinvArrangewhD(InvArrangeLotEditDTO InvArrangeDto);

        /// <summary>
        /// 保存盘点明细
        /// </summary>
        /// <param name="InvArrangeWlist"></param>
        /// <returns></returns>
        string SaveInvArrangeDetail(List<InvArrangeWhDetailQueryDTO> InvArrangeWlist);

        /// <summary>
        /// 保存    “批量修改数量 ”
        /// </summary>
        /// <param name="InvArrDhistory"></param>
        /// <returns></returns>
        string SaveInvArrangeDetailHistory(List<InvArrangeDetailEDQueryDTO> InvArrDhistory);

        /// <summary>
        /// 保存盘点
        /// </summary>
        /// <param name="arrangeId"></param>
        /// <returns></returns>
        List<SyncResult> SaveArrang(List<string> arrangeId);

        /// <summary>
        /// 取消盘点分配
        /// </summary>
        /// <param name="searchParameter"></param>
        /// <returns></returns>
        List<SyncResult> CancelAllocation(SearchParameter searchParameter);

        /// <summary>
        /// 取消盘点
        /// </summary>
        /// <param name="arrangeId"></param>
        /// <returns></returns>
        List<SyncResult> CancelArrang(List<string> arrangeId);

        // <summary>
        /// 盘点单确认（提交）
        /// </summary>
        /// <param name="arrangeId"></param>
        /// <returns></returns>
        List<SyncResult> ConfirmInvArrange(List<string> arrangeId);

        // <summary>
        /// 盘点单删除 
        /// </summary>
        /// <param name="arrangeId"></param>
        /// <returns></returns>
        List<SyncResult> DeleteInvArrange(List<string> arrangeId);
        // <summary>
        /// 盘点单删除单子明细
        /// </summary>
        /// <param name="arrangeId"></param>
        /// <returns></returns>
        List<SyncResult> DeleteDetailInvArrange(List<string> arrangeId);

        /// <summary>
        /// 获取编辑数据
        /// </summary>
        /// <param name="guid"></param>
        /// <returns></returns>
        List<InvArrangeDetailEDQueryDTO> GetArrangeDetailEdit(List<string> guid);

        /// <summary>
        /// 保存详情操作历史
        /// </summary>
        /// <param name="InvArrangehist"></param>
        /// <returns></returns>
        string SaveDetailHistory(List<InvArrangeDetailHistoryQueryDTO> InvArrangehist);

        /// <summary>
        /// SPLIT盘点单取消
        /// </summary>
        /// <param name="arrangeId"></param>
        /// <returns></returns>
        List<SyncResult> CancelSpiltArrange(List<string> arrangeId);

        /// <summary>
        /// 修改差异详情数量
        /// </summary>
        /// <param name="InvArrangehist"></param>
        /// <returns></returns>
        string DetailHistoryUpdate(List<InvArrangeDetailHistoryQueryDTO> InvArrangehist);
    }
}
