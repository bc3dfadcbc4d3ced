using System.Collections.Generic;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.IService
{
    /// <summary>
    /// Putaway order services. SearchParameters returns full putaway_detail rows, while QueryModel
    /// returns ids or SKU-grouped summaries for pop-up lookups. CancelConfirm needs the receipt id
    /// as well as the putaway order ids, and reports its outcome as a SyncResult list.
    /// </summary>
    public interface IPutawayService
    {
        /// <summary>
        /// 获取明细SKU汇总列表，弹窗相关查询使用
        /// </summary>
        /// <param name="search">查询参数</param>
        /// <returns></returns>
        List<PutawayDetailGroupSkuDTO> SearchDetailsGroupSku(QueryModel search);

        /// <summary>
        /// 获取上架单明细列表
        /// </summary>
        /// <param name="search">查询参数</param>
        /// <param name="sqlWere">明细的SqlWere</param>
        List<putaway_detail> SearchDetails(SearchParameters search, string sqlWere = "");

        /// <summary>
        /// 获取上架单明细Ids列表
        /// </summary>
        /// <param name="search">查询参数</param>
        List<string> SearchPutawayDetailIds(QueryModel search);

        /// <summary>
        /// 取消确认
        /// </summary>
        /// <param name="receiptId">入库单号</param>
        /// <param name="guidIds">上架单Ids</param>
        List<SyncResult> CancelConfirm(string receiptId, List<string> guidIds);

        /// <summary>
        /// 通过托盘号获取下一个上架明细
        /// </summary>
        /// <param name="lpnId">托盘号</param>
        /// <param name="suggestLoc">推荐库位</param>
        PutawayDetailQueryDTO GetPutawayDetailByLpn(string lpnId, string suggestLoc);

        /// <summary>
        /// 取消单个上架明细(小车上架取消专用)
        /// </summary>
        /// <param name="taskDto">任务dto</param>
        void CancelPutaway(PutawayTaskDetailEditDTO taskDto);
    }
}
