/*
 * Declares saving, searching, fetching by guid or serial number, status checking and batch
 * deletion of receipt serial detail history records.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;

namespace SCM.WMS7.Service.IService
{
    public interface IReceiptSerialDetailHistoryService
    {
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="serialHistoryModel"></param>
        void Edit(ReceiptSerialDetailHistoryEditDTO serialHistoryModel);

        List<receipt_serial_detail_history> Search(SearchParameters searchParameters);

        receipt_serial_detail_history GetModelByGuid(string guid);

        receipt_serial_detail_history GetModelBySerailNo(string serialNo);

        /// <summary>
        /// SetParam takes a record while CheckStatus takes none, so any record CheckStatus inspects
        /// has to reach it through instance state.
        /// </summary>
        void SetParam(receipt_serial_detail_history serialHistory);

        /// <summary>
        /// 检查装备状态
        /// </summary>
        void CheckStatus();

        /// <summary>
        /// 装备明细批量删除
        /// </summary>
        List<SyncResult> DeleteByIds(List<string> ids);
    }
}
