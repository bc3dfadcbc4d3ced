/*
 * Builds the putaway tasks for one pallet's putaway line. The newest failed device task supplies a
 * preferred passage. The receipt service then suggests one location for the line's quantity.
 * PutawayProcessor, seeded with the receipt's cached data, creates the tasks to that location. If
 * no location is suggested, the method throws a business error.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MitanoService : BaseService, IMitanoService
    {
        /// <summary>
        /// Creates the putaway tasks of the pallet's putaway line (detail) of orderData's receipt, to
        /// the first location suggested for it. As PutWay does on a reverse, the passage of the newest
        /// failed device task of the pallet (taskDetails) is preferred.
        /// </summary>
        private List<putaway_task_detail> GenetatePutawayTaskDetails(CacheReceiptRelatedData orderData, List<device_interactive_task_detail> taskDetails, putaway_detail detail)
        {
            // Only failed tasks count. The latest by CREATED_DATE gives the target location, which
            // stays null when there is no failed task.
            var lastFailToLoc = taskDetails.Where(x => x.EXECUTE_STATUS == DeviceExcuteStatus.Fail.Ordinal()).OrderByDescending(x => x.CREATED_DATE).Select(x => x.TO_LOC).FirstOrDefault();
            // With no failed target, or a location that is not found, passage is null and
            // PriorityPassage becomes 0.
            var passage = string.IsNullOrWhiteSpace(lastFailToLoc) ? null : _repo.Get<location>(x => x.LOC == lastFailToLoc)?.PASSAGE;
            // SkuOwnerId falls back to OWNER_ID. LPN and case ids become empty strings when
            // GetRealString returns null. Qty comes from RECEIVED_QTY and PUTAWAY_QTY through
            // GetDecReduce. SKU_PROPERTY defaults to OK when empty.
            var request = new SuggestLocRequestDTO()
            {
                ReceiptId = detail.RECEIPT_ID,
                OwnerId = detail.OWNER_ID,
                SkuOwnerId = detail.SKU_OWNER_ID ?? detail.OWNER_ID,
                SkuId = detail.SKU_ID,
                LpnId = CommonMethod.GetRealString(detail.LPN_ID) ?? string.Empty,
                CaseId = CommonMethod.GetRealString(detail.CASE_ID) ?? string.Empty,
                KeyLot = detail.KEY_LOT,
                PackId = detail.PACK_ID,
                PtLineId = detail.LINE_ID,
                Qty = CommonMethod.GetDecReduce(detail.RECEIVED_QTY, detail.PUTAWAY_QTY),
                PriorityPassage = Convert.ToInt32(passage ?? 0),
                Lot = new LotAttributeDTO() { SKU_PROPERTY = string.IsNullOrEmpty(detail.SKU_PROPERTY) ? "OK" : detail.SKU_PROPERTY }
            };
            // Asks for a single location with same-LPN-to-same-location switched on; a null result
            // is handled like an empty list.
            var locIds = _unity.Resolve<IReceiptService>().CalcSuggestLocIds(request, new SuggestLocOptions() { SuggestLocQty = 1, IsSameLpnToSameLoc = true })?.LocIds;
            if (locIds == null || !locIds.Any())
            {
                throw new BusinessException("托盘:" + detail.LPN_ID + "获取建议货位为空!");
            }
            var processor = _unity.Resolve<SCM.WMS7.Service.Common.Processor.PutawayProcessor>();
            // SetProcessData must run before CreateTask, so the processor works on this receipt's
            // data; the first suggested location is the target.
            processor.SetProcessData(orderData);
            return processor.CreateTask(detail, locIds.First(), true);
        }
    }
}
