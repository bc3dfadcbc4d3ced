/*
 * Checks serial numbers against available inventory and edits or closes an inventory move order.
 * Of the two serial checks, the one that takes an owner sums available quantity per LOT, LOC and
 * FROM_LPN_ID key and draws each serial down from that running total. The other takes, for each
 * serial, the first matched inventory row with enough quantity and reduces it. Detail deletion and
 * closing run their checks first, then mark entities on the unit of work and commit once at the
 * end.
 */
using SCM.WMS7.Service.Common.EFEx;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using SCM.WMS7.Service.Common.Processor.Serial;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models.Cfg;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service.OperationLog;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.Processor.Alloc;
using SCM.WMS7.Service.Common;

namespace SCM.WMS7.Service.Inv
{
    /// <summary>
    /// 移动单服务
    /// </summary>
    public partial class InvMoveServiceNew : IInvMoveConfirmService
    {
        /// <summary>
        /// 检测序列号数量跟库存一致性
        /// </summary>
        /// <param name="serialNos"></param>
        public void CheckSerialNoQtyMatchInvQty(List<string> serialNos, string ownerId)
        {
            var qty = 1;
            // An empty list returns before any service is resolved or queried.
            if (serialNos.IsEmpty()) return;
            var invKeyFields = new[] { "LOT", "LOC", "FROM_LPN_ID" };
            var invSerialService = unity.Resolve<InvSerialService>();
            // The serials are loaded into the service first, because the check and the read below
            // both work on that loaded set.
            invSerialService.SetSerialsProcessData(serialNos, ownerId, null, null);
            invSerialService.CheckInvSerial();
            var invSerialList = invSerialService.GetInvSerials();
            // Available quantity is summed per LOT + LOC + FROM_LPN_ID key, e.g. two rows with 3
            // and 2 available give 5 for that key. Each serial is then compared against what
            // remains of its key's total.
            var vinvDic = GetVInvsBySerialNos(invSerialList)
                .GroupBy(g => g.GenerateUniqueKey(invKeyFields))
                .ToDictionary(t => t.Key, v => v.Sum(s=>s.AVAILABLE_QTY));
            foreach (var item in invSerialList)
            {
                var key = item.GenerateUniqueKey(invKeyFields);
                // A missing key means no inventory row with available quantity above zero matched
                // this serial's lot, location and LPN.
                if (!vinvDic.TryGetValue(key, out decimal? availableQty))
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvMoveServiceNew_00022").FormatStr(item.SERIAL_NO, key));
                var moveQty = item.PACK_QTY;
                // A null or zero PACK_QTY counts as one unit. For example, a serial with PACK_QTY
                // 0 takes 1 from its key.
                if (!moveQty.HasValue || moveQty.Value == 0)
                    moveQty = qty;
                if (moveQty > availableQty)
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvMoveServiceNew_00023").FormatStr(item.SERIAL_NO, key, moveQty, availableQty));
                // Keeps a running remainder per key. With a total of 5, a first serial of 3 leaves
                // 2, and a second serial of 3 then fails because 3 > 2.
                vinvDic[key] = availableQty - moveQty;
            }
        }

        /// <summary>
        /// Filters by separate value lists, so rows that mix values from different serials can come
        /// back. The caller only looks up the keys it needs.
        /// </summary>
        private List<SCM.WMS7.Model.Models.vinventory> GetVInvsBySerialNos(List<SCM.WMS7.Model.Models.inv_serial> invSerialList)
        {
            //查询指定货品 + 指定批次属性 + 指定库存位置 + 指定LPN 的可用库存，一行为一批
            var skuIds = invSerialList.Select(s => s.SKU_ID).Distinct().ToList();
            var lots = invSerialList.Select(s => s.LOT).Distinct().ToList();
            var locs = invSerialList.Select(s => s.LOC).Distinct().ToList();
            var lpns = invSerialList.Select(s => s.LPN_ID).Distinct().ToList();
            var q = repo.GetQueryableByQuery<SCM.WMS7.Model.Models.vinventory>(n => skuIds.Contains(n.SKU_ID) &&
                lots.Contains(n.LOT) && locs.Contains(n.LOC) && lpns.Contains(n.LPN_ID)
                && n.AVAILABLE_QTY > 0, true);
            // Rows must also match one of the serials' CASE_ID values unless options is set with
            // IsIgnoreCase true.
            if (options == null || !options.IsIgnoreCase)
            {
                var cases = invSerialList.Select(s => s.CASE_ID).Distinct().ToList();
                q = q.Where(w => cases.Contains(w.CASE_ID));
            }
            var invs = q.ToList();
            return invs;
        }

        /// <summary>
        /// A serial is never split across rows. One that needs 4 fails against two rows of 3 each.
        /// </summary>
        public void CheckSerialNoQtyMatchInvQty(List<string> serialNoList)
        {
            var serialNoService = unity.Resolve<SerialServiceNew>();
            serialNoService.SetSerialsProcessData(serialNoList);
            serialNoService.CheckInvSerialExists(serialNoList);
            var invs = serialNoService.SearchInvs(serialNoList, options);
            foreach (var serialNo in serialNoList)
            {
                var moveQty = serialNoService.GetSerialNoQty(serialNo);
                var availableInv = serialNoService.MatchInvs(serialNo, invs, options)
                    .FirstOrDefault(n => GetAvailableQty(n) >= moveQty);
                if (availableInv == null)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("InvMoveServiceNew_00024").FormatStr(serialNo));
                }
                // Lowers the chosen row's quantity, so later serials in the list see what is left.
                ReduceAvailableQty(availableInv, moveQty);
            }
        }

        /// <summary>
        /// 库存移动单:[{0}],明细:[{1}]不存在或已删除
        /// </summary>
        /// <param name="lineId"></param>
        public void CheckDetailExist(decimal lineId)
        {
            // Looks only in the in-memory Details loaded for this order.
            if (Details.FirstOrDefault(x => x.LINE_ID == lineId) == null)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("库存移动单:[{0}],明细:[{1}]不存在或已删除").FormatStr(invMoveId, lineId));
            }
        }


        /// <summary>
        /// 删除明细
        /// </summary>
        /// <param name="lineId"></param>
        public void DeleteDetail(decimal lineId)
        {
            // Checks run in this order: the order exists, its status is New, PartAllocated or
            // PartConfirmed, the line exists, and the line is New. Nothing is staged until all
            // four pass.
            CheckExist();
            CheckOrderStatus(InvMoveStatus.New, InvMoveStatus.PartAllocated, InvMoveStatus.PartConfirmed);
            CheckDetailExist(lineId);
            var z = Details.FirstOrDefault(x => x.LINE_ID == lineId);
            CheckOrderDetailStatus(z, InvMoveStatus.New);
            unitofWorkWrap.Delete(z);
            // Also dropped from the in-memory list, so later reads on this instance no longer see
            // the line.
            Details.Remove(z);

            Operation(OperationLog.Operation.DeleteDetail);
            UpdateOrderInfo(z, true);
            // The delete, the log entry and the order update are committed together.
            unitofWorkWrap.Commit();
        }

        public void DeleteSerialDetail(decimal lineId)
        {
            // Removes every serial row with this line id, with no existence or status check. An
            // empty match still commits.
            var z = SerialDetails.Where(x => x.LINE_ID == lineId).ToList();
            unitofWorkWrap.Delete(z);
            unitofWorkWrap.Commit();
        }

        public void UpdateOrderStatusByDelete()
        {
            var moveStatus = GetOrderStatus();
            // Returns when the recomputed status equals the stored one, so no status update is
            // written.
            if (order.MOVE_STATUS_SC == moveStatus) return;
            order.MOVE_STATUS_SC = moveStatus;
            this.AutoFillModelData(order);
            // The Allocated update always runs here. The Confirmed update is added only when the
            // new status is Confirmed.
            UpdateStatus(InvMoveStatus.Allocated, true, false);
            if (moveStatus == InvMoveStatus.Confirmed)
            {
                UpdateStatus(InvMoveStatus.Confirmed, true, false);
            }
        }

        /// <summary>
        /// 关闭库存移动单
        /// </summary>
        public void Close()
        {
            var status = InvMoveStatus.Closed;
            CheckExist();
            // Only an order in New status can be closed.
            CheckOrderStatus(InvMoveStatus.New);

            // Every detail line is set to Closed along with the header before the single commit.
            foreach (var item in Details)
            {
                item.MOVE_STATUS_SC = InvMoveStatus.Closed;
                this.AutoFillModelData(item);
            }
            this.order.MOVE_STATUS_SC = InvMoveStatus.Closed;
            this.AutoFillModelData(this.order);
            UpdateStatus(status, true, false);
            Operation(OperationLog.Operation.Close);
            unitofWorkWrap.Commit();
        }
    }
}
