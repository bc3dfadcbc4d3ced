/*
 * Adjusts inventory for value-added service, assembly and disassembly orders, each inside its own
 * database transaction. For disassembly, DisAssemblyOrderInventoryAdj loads rows for the given
 * owners, looks up the matching electronic label records and rebinds them through
 * UpdateSkuTcQrNew. It then groups the rows per order and has InventoryAdjBuild spread a negative
 * quantity across available stock rows. Each order's details go to DisAssemblyInventoryAdj, which
 * posts every detail, sets UDF7 to "Y", appends the shortfall remark and commits. The three
 * *InventoryAdj methods share _unitofWork and follow the same commit and rollback order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Customization.LF;
using SCM.WMS7.DTO.Enum;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 对外接口方法.cs
    /// </summary>
    public partial class LFService : BaseService, ILFService, IAppService
    {
        #region 增值服务单
        /// <summary>
        /// 对库存进行调整
        /// </summary>
        /// <param name="adjDetailList"></param>
        /// <param name="invTransRecord"></param>
        /// <param name="crudVasOrder"></param>
        /// <param name="vasOrderId"></param>
        /// <param name="diffRemark"></param>
        private void VasInventoryAdj(List<inv_adj_detail> adjDetailList, InvTransRecord invTransRecord,
            CrudRepository<vas_order> crudVasOrder, string vasOrderId, string diffRemark)
        {
            // The explicit transaction wraps both the per-detail inventory calls and the order
            // update, so a failure on any detail rolls back the whole order instead of leaving
            // part of the stock posted.
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var item in adjDetailList)
                {
                    // Each detail is posted with the adjustment operation type and its signed
                    // DIFF_QTY, and its transaction record is saved right after it. With an empty
                    // list only the order flag and remark change.
                    invTransRecord.ExecuteSpInventory(_unitofWork, item, "inv_adj_detail",
                        "Y", InvOperationType.Adj, CommonMethod.GetDecValue(item.DIFF_QTY));
                    invTransRecord.SaveAdjInvTrans(_unity, _unitofWork, item, 0);
                }
                var docQuery = crudVasOrder.Get(g => g.VAS_ORDER_ID == vasOrderId, false);
                // UDF7 set to "Y" marks the order as adjusted. If the remark was null, += leaves
                // just diffRemark. The result is then cut to 300 characters, so a long existing
                // remark can cut off the new shortfall text.
                docQuery.VAS_UDF7 = "Y";
                docQuery.VAS_REMARK += diffRemark;
                if (docQuery.VAS_REMARK.Length > 300)
                {
                    docQuery.VAS_REMARK = docQuery.VAS_REMARK.Substring(0, 300);
                }
                crudVasOrder.Update(docQuery);
                // Pending unit-of-work changes are committed first, then the transaction opened
                // above is committed.
                _unitofWork.Commit(true);
                tran.Commit();
            }
            catch (Exception ex)
            {
                // Reset drops pending unit-of-work changes, so later calls on the same _unitofWork
                // (as in the disassembly loop) start without them. The caller then gets a new
                // Exception carrying only the original message.
                _unitofWork.Reset();
                tran.Rollback();
                throw new Exception(ex.Message);
            }
            finally
            {
                // Runs on both paths, releasing the transaction whether it was committed or rolled
                // back.
                tran.Dispose();
            }
        }
        #endregion

        #region 组装单
        /// <summary>
        /// 对库存进行调整
        /// </summary>
        /// <param name="adjDetailList"></param>
        /// <param name="invTransRecord"></param>        

        /// <param name="crudOrder"></param>
        /// <param name="orderId"></param>
        /// <param name="diffRemark"></param>
        private void AssemblyInventoryAdj(List<inv_adj_detail> adjDetailList, InvTransRecord invTransRecord,
            CrudRepository<assembly_order> crudOrder, string orderId, string diffRemark)
        {
            // Same flow as VasInventoryAdj, but on assembly orders, and with the remark capped at
            // 200 characters instead of 300.
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var item in adjDetailList)
                {
                    invTransRecord.ExecuteSpInventory(_unitofWork, item, "inv_adj_detail",
                        "Y", InvOperationType.Adj, CommonMethod.GetDecValue(item.DIFF_QTY));
                    invTransRecord.SaveAdjInvTrans(_unity, _unitofWork, item, 0);
                }
                var docQuery = crudOrder.Get(g => g.ASSEMBLY_ID == orderId, false);
                docQuery.ASSEMBLY_UDF7 = "Y";
                docQuery.ASSEMBLY_REMARK += diffRemark;
                // Example: a 180-character remark plus a 40-character shortfall note gives 220
                // characters, trimmed to the first 200, which drops the tail of the note.
                if (docQuery.ASSEMBLY_REMARK.Length > 200)
                {
                    docQuery.ASSEMBLY_REMARK = docQuery.ASSEMBLY_REMARK.Substring(0, 200);
                }
                crudOrder.Update(docQuery);
                _unitofWork.Commit(true);
                tran.Commit();
            }
            catch (Exception ex)
            {
                _unitofWork.Reset();
                tran.Rollback();
                throw new Exception(ex.Message);
            }
            finally
            {
                tran.Dispose();
            }
        }
        #endregion

        #region 拆装单
        /// <summary>
        /// Returns one result per processed disassembly order, or a single success entry with a
        /// message when either of the first two lookups finds nothing. whgId is written onto
        /// adjustment details, while qrWhgid goes to the label lookup and update.
        /// </summary>
        private List<BatchDealResultDTO> DisAssemblyOrderInventoryAdj(string whgId, string qrWhgid, List<string> ownerIds,
            CrudRepository<inv_serial> crudInvSerial, CrudRepository<vinventory> crudVinventory,
            InvTransRecord invTransRecord, string userId)
        {
            var result = new List<BatchDealResultDTO>();
            var crudAssemblyOrder = _unity.Resolve<CrudRepository<disassembly_order>>();
            var crudAssemblyStatus = _unity.Resolve<CrudRepository<disassembly_status>>();
            string ownerIdStr = "";
            foreach (var ownerId in ownerIds)
            {
                // Each owner id is quoted, with backslashes and single quotes doubled, and
                // followed by a comma. The trailing comma is removed before the list fills
                // disassemblyOrderInvAdjSql. Owners A and B'C give 'A','B''C', and a null owner
                // becomes ''.
                ownerIdStr += $"'{ownerId?.Replace("\\", "\\\\").Replace("'", "''")}',";
            }
            // 1.查询拆单单数据
            var sql = string.Format(disassemblyOrderInvAdjSql, ownerIdStr.Substring(0, ownerIdStr.Length - 1));
            // Each returned row is one serial number on one disassembly order. The distinct
            // owners, locations, order ids and serial numbers taken below narrow the later
            // queries.
            var disAssemblyList = CommonMethod.GetDataObjectList<DisassemblyOrderInvAdjDTO>(_unitofWork.DataContext, sql);
            if (disAssemblyList.Count.Equals(0))
            {
                result.Add(new BatchDealResultDTO() { Type = true, Message = "无符合条件的拆单序列号数据".R() });
                return result;
            }
            var ownerIdList = disAssemblyList.Select(s => s.OWNER_ID).Distinct().ToList();
            var locList = disAssemblyList.Select(s => s.DISASSEMBLY_LOC).Distinct().ToList();
            var orderIdList = disAssemblyList.Select(s => s.DISASSEMBLY_ID).Distinct().ToList();
            var serialNoList = disAssemblyList.Select(s => s.SERIAL_NO).Distinct().ToList();
            // 2.查询电子卷标码数据
            var skuTcQrList = GetSkuTcQrList(qrWhgid, serialNoList, false);
            if (skuTcQrList.Count.Equals(0))
            {
                result.Add(new BatchDealResultDTO() { Type = true, Message = "未查到序列号对应的电子卷标序列号数据".R() });
                return result;
            }
            // SKU ids and ROLL values from the labels drive the stock query, with ROLL compared
            // against EXTERNAL_LOT.
            var skuIdList = skuTcQrList.Select(s => s.SKU_ID).Distinct().ToList();
            var externalLotList = skuTcQrList.Select(s => s.ROLL).Distinct().ToList();
            // 3.获取库存汇总数据
            var vinvList = crudVinventory.GetByQuery(q => ownerIdList.Contains(q.OWNER_ID) &&
                                                            skuIdList.Contains(q.SKU_ID) &&
                                                            externalLotList.Contains(q.EXTERNAL_LOT) &&
                                                            locList.Contains(q.LOC) &&
                                                            q.AVAILABLE_QTY > 0);

            // Rows are grouped per serial number. When a serial appears on several rows, the
            // oldest by CREATED_DATE supplies owner, SKU, order id, line and work time, and the
            // newest supplies REWORK_TIME. With rows created on day 1 and day 3, the day-1 order
            // becomes PRODUCTION_NUMBER and REWORK_TIME comes from the day-3 row. On equal dates
            // the first matching row is taken.
            var skuTcQrDic = disAssemblyList.GroupBy(g => g.SERIAL_NO).ToDictionary(k => k.Key, v =>
            {
                var minDate = v.Min(m => m.CREATED_DATE);
                var oldestItem = v.First(f => f.CREATED_DATE == minDate);
                var maxDate = v.Max(m => m.CREATED_DATE);
                var newestItem = v.First(f => f.CREATED_DATE == maxDate);
                return new UpdateSkuTcQrDTO()
                {
                    QR_NUMBER = v.Key,
                    OWNER_ID = oldestItem.OWNER_ID,
                    SKU_OWNER_ID = oldestItem.SKU_OWNER_ID,
                    PRODUCTION_NUMBER = oldestItem.DISASSEMBLY_ID,
                    LINE = oldestItem.PRODUCTION_LINE,
                    WORK_TIME = oldestItem.DISASSEMBLY_DATE?.ToString("yyyy-MM-dd HH:mm:ss"),
                    REWORK_TIME = newestItem.REWORK_TIME?.ToString("yyyy-MM-dd HH:mm:ss"),
                    SKU_ID = oldestItem.SKU_ID,
                    SKU_NAME = oldestItem.SKU_NAME
                };
            });
            // 绑定电子卷标码
            try
            {
                // Labels are rebound before any stock change. A failure is logged and rethrown,
                // which leaves the method before any order is adjusted.
                UpdateSkuTcQrNew(qrWhgid, skuTcQrDic.Values.ToList());
            }
            catch (Exception ex)
            {
                Quantum.FrameWorkCore.Log.LogEx.LogError(ex);
                throw ex;
            }
            // Each group is one order at one location and line. Its adjustment commits or fails on
            // its own, so one failing order does not stop the rest.
            var disAssemblyGroup = disAssemblyList.GroupBy(g => new { g.DISASSEMBLY_ID, g.OWNER_ID, g.SKU_OWNER_ID, g.DISASSEMBLY_LOC, g.PRODUCTION_LINE });
            foreach (var orderGroup in disAssemblyGroup)
            {
                var groupKey = orderGroup.Key;
                var itemList = orderGroup.ToList();
                var disAssemblySkuSerialNoList = itemList.Select(s => s.SERIAL_NO).Distinct().ToList();
                // This order's labels are regrouped by owner, SKU and roll, so one adjustment is
                // built per roll.
                var skuTcQrGroupList = skuTcQrList.Where(w => disAssemblySkuSerialNoList.Contains(w.QR_NUMBER))
                                                   .GroupBy(g => new { g.OWNER_ID, g.SKU_ID, g.ROLL }).ToList();
                List<inv_adj_detail> adjDetailList = new List<inv_adj_detail>();
                string diffStr = string.Empty;
                foreach (var skuTcQrGroup in skuTcQrGroupList)
                {
                    var qKey = skuTcQrGroup.Key;
                    // 得到按LOT分组数据
                    var skuTcQrItemList = skuTcQrGroup.ToList();
                    // A roll is adjusted only if at least one of its labels has an empty
                    // WORK_TIME. The quantity is then the whole group count: 5 labels with 2 blank
                    // WORK_TIME values deduct 5.
                    var untreated = skuTcQrItemList.Where(w => string.IsNullOrEmpty(w.WORK_TIME)).ToList();
                    if (untreated.Count > 0)
                    {
                        decimal adjQty = skuTcQrItemList.Count;
                        // Owner and SKU owner come from the order group key, while SKU and roll
                        // come from the label group key.
                        var resultTuple = InventoryAdjBuild(whgId, groupKey.OWNER_ID, groupKey.SKU_OWNER_ID,
                            qKey.SKU_ID, qKey.ROLL, groupKey.DISASSEMBLY_LOC, adjQty, vinvList, userId);
                        adjDetailList.AddRange(resultTuple.Item1);
                        // Once diffStr is non-empty, a semicolon is added before each later note,
                        // even when that note is empty.
                        if (!string.IsNullOrEmpty(diffStr))
                        {
                            diffStr += ";";
                        }
                        diffStr += resultTuple.Item2;
                    };
                }
                try
                {
                    // An order whose details list is empty is still passed on, so its UDF7 flag
                    // and remark are updated anyway.
                    DisAssemblyInventoryAdj(adjDetailList, invTransRecord, crudAssemblyOrder, groupKey.DISASSEMBLY_ID, diffStr);
                    result.Add(new BatchDealResultDTO()
                    {
                        Id = groupKey.DISASSEMBLY_ID,
                        Type = true,
                        Message = $"拆装单号:{groupKey.DISASSEMBLY_ID}处理成功"
                    });
                }
                catch (Exception innerEx)
                {
                    // The failure entry carries the full exception text from ToString, including
                    // the stack trace.
                    result.Add(new BatchDealResultDTO()
                    {
                        Id = groupKey.DISASSEMBLY_ID,
                        Type = false,
                        Message = $"拆装单号:{groupKey.DISASSEMBLY_ID}库存调整失败:{innerEx.ToString()}"
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// 构建库存数据
        /// </summary>
        /// <param name="whId"></param>
        /// <param name="ownerId"></param>
        /// <param name="skuOwnerId"></param>
        /// <param name="skuId"></param>
        /// <param name="externalLot"></param>
        /// <param name="loc"></param>
        /// <param name="adjQty"></param>
        /// <param name="vinvList"></param>
        /// <param name="userId"></param>
        private Tuple<List<inv_adj_detail>, string> InventoryAdjBuild(string whId, string ownerId, string skuOwnerId,
            string skuId, string externalLot, string loc, decimal adjQty, List<vinventory> vinvList, string userId)
        {
            // Candidate stock rows are filtered from the prefetched vinvList in list order,
            // without another query. Rows whose available quantity is zero or null are skipped.
            var sameSkuVinvList = vinvList.Where(w => w.OWNER_ID == ownerId && w.SKU_ID == skuId
                                   && w.EXTERNAL_LOT == externalLot && w.LOC == loc
                                   && w.AVAILABLE_QTY > 0).ToList();
            var adjDetailList = new List<inv_adj_detail>();
            string diffStr = string.Empty;
            foreach (var vinv in sameSkuVinvList)
            {
                // Quantity is taken greedily. For example, adjQty 10 over rows with 4 and 8
                // available gives details of -4 and -6 and leaves 0. If adjQty starts at 0, no
                // detail is made.
                if (adjQty <= 0m)
                {
                    break;
                }
                decimal skuPutQty = 0m;
                var detail = new inv_adj_detail();
                if (vinv.AVAILABLE_QTY >= adjQty)
                {
                    skuPutQty = adjQty;
                    adjQty = 0m;
                }
                else
                {
                    adjQty -= vinv.AVAILABLE_QTY.GetValueOrDefault();
                    skuPutQty = vinv.AVAILABLE_QTY.GetValueOrDefault();
                }
                detail.UPDATED_BY = userId;
                detail.WH_ID = whId;
                detail.OWNER_ID = ownerId;
                detail.SKU_ID = skuId;
                detail.SKU_OWNER_ID = skuOwnerId;
                detail.LOT = vinv.LOT;
                detail.KEY_LOT = vinv.KEY_LOT;
                detail.LOC = loc;
                detail.LPN_ID = vinv.LPN_ID;
                detail.CASE_ID = vinv.CASE_ID;
                // DIFF_QTY is stored as a negative value, so each detail records a decrease of the
                // amount taken from that row.
                detail.DIFF_QTY = -skuPutQty;
                adjDetailList.Add(detail);
            }
            // Any quantity left after all rows becomes the shortfall note. For example, 10 against
            // rows with 4 and 3 available leaves 3, and the note reports 3. Otherwise the note
            // stays empty.
            if (adjQty > decimal.Zero)
            {
                diffStr = $"sku:{skuId}-批次:{externalLot},无法扣除差异数量:{adjQty}";
            }
            return new Tuple<List<inv_adj_detail>, string>(adjDetailList, diffStr);
        }

        /// <summary>
        /// 对库存进行调整
        /// </summary>
        /// <param name="adjDetailList"></param>
        /// <param name="invTransRecord"></param>        

        /// <param name="crudOrder"></param>
        /// <param name="orderId"></param>
        /// <param name="diffRemark"></param>
        private void DisAssemblyInventoryAdj(List<inv_adj_detail> adjDetailList, InvTransRecord invTransRecord,
            CrudRepository<disassembly_order> crudOrder, string orderId, string diffRemark)
        {
            // Same flow as the assembly version, on disassembly orders with a 200-character remark
            // cap. It is called once per order group on the shared _unitofWork, so the Reset in
            // the catch keeps one failed order's pending changes out of the next.
            var tran = _unitofWork.DataContext.Database.BeginTransaction();
            try
            {
                foreach (var item in adjDetailList)
                {
                    invTransRecord.ExecuteSpInventory(_unitofWork, item, "inv_adj_detail",
                        "Y", InvOperationType.Adj, CommonMethod.GetDecValue(item.DIFF_QTY));
                    invTransRecord.SaveAdjInvTrans(_unity, _unitofWork, item, 0);
                }
                var docQuery = crudOrder.Get(g => g.DISASSEMBLY_ID == orderId, false);
                docQuery.DISASSEMBLY_UDF7 = "Y";
                docQuery.DISASSEMBLY_REMARK += diffRemark;
                if (docQuery.DISASSEMBLY_REMARK.Length > 200)
                {
                    docQuery.DISASSEMBLY_REMARK = docQuery.DISASSEMBLY_REMARK.Substring(0, 200);
                }
                crudOrder.Update(docQuery);
                _unitofWork.Commit(true);
                tran.Commit();
            }
            catch (Exception ex)
            {
                _unitofWork.Reset();
                tran.Rollback();
                throw new Exception(ex.Message);
            }
            finally
            {
                tran.Dispose();
            }
        }
        #endregion
    }
}
