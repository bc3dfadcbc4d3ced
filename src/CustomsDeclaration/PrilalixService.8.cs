/*
 * Performs a manual putaway of one owner's SKU into a target location. The requested quantity is
 * filled first from available stock at a source location, then from pending putaway task lines of
 * receipts with the given types. WrjPutawayIn holds a no-wait function lock for the whole
 * operation and checks the quantity against both sources. It moves the stock through the inventory
 * move service, then reassigns and confirms the task lines through the putaway processor.
 * PutawayTaskSort orders those lines by where their receipt type sits in the caller's list, which
 * decides which receipts are used first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Inv;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PrilalixService : BaseService, IPrilalixService
    {
        /// <summary>
        /// 手工上架入库
        /// </summary>
        /// <param name="ownerId"></param>
        /// <param name="skuId"></param>
        /// <param name="loc"></param>
        /// <param name="qty"></param>
        /// <param name="receiptTypes"></param>
        /// <returns></returns>
        public List<SyncResult> WrjPutawayIn(string ownerId, string skuId,
               string loc, string toLoc, decimal qty, List<string> receiptTypes, LotAttributeEditDTO skuLot, InvMoveOptions options = null, UDFSettingDTO udf = null
           )
        {
            var syncResult = new List<SyncResult>();
            // The lock is keyed on the source location together with the SKU and owner, and the
            // NoWait condition means this call does not wait behind a competing holder of the same
            // key.
            using (var fuctionLock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ManualPutaway", loc,
             condition: FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait,
               skuId: skuId,
               otherInfoStr: ownerId))
            {
                fuctionLock.SetWhId(CommonMethod.GetWhGid(_unity));
                // The warehouse id is set before Lock, so the lock is scoped to the current
                // warehouse.
                fuctionLock.Lock();
                //没有任何事务启动
                var ser = new SearchParameters();
                // Lot attributes, when given, become an extra filter applied to both the inventory
                // query and the task query; with null, every lot matches.
                if (skuLot != null)
                {
                    CommonMethod.GetSqlWhereByModel<LotAttributeEditDTO, vinventory>(ser, skuLot);
                }
                var invs = _repo.GetQueryableByQuery<vinventory>(p => p.OWNER_ID == ownerId
                    && p.SKU_ID == skuId && p.LOC == loc
                    && p.AVAILABLE_QTY > 0).Where(ser.QueryModel, "").ToList();

                //待上架
                var pds = _repo.GetQueryableByQuery<putaway_task_detail>(p => p.OWNER_ID == ownerId
                    && p.SKU_ID == skuId && p.PT_STATUS_SC == PutawayStatus.Processing
                    && p.PUTAWAY_QTY > 0).Where(ser.QueryModel, "").ToList();
                // Task lines are narrowed in two steps: first to their receipts, then to those
                // receipts whose type appears in receiptTypes. The surviving receipts stay in rs
                // for the sort below.
                var receiptIds = pds.Select(p => p.RECEIPT_ID).Distinct().ToList();
                var rs = _repo.GetQueryableByQuery<receipt>(p => receiptIds.Contains(p.RECEIPT_ID) && receiptTypes.Contains(p.RECEIPT_TYPE_SC)).ToList();
                receiptIds = rs.Select(n => n.RECEIPT_ID).Distinct().ToList();
                pds = pds.Where(n => receiptIds.Contains(n.RECEIPT_ID)).ToList();
                // Example: 6 available at the location plus pending lines of 10 and 8 gives a
                // ceiling of 24, so asking for 25 throws before anything is written.
                var invQty = invs.Sum(n => n.AVAILABLE_QTY);
                //最大可上架
                var totalQty = invQty + pds.Sum(n => n.PUTAWAY_QTY);
                if (qty > totalQty)
                {
                    throw new BusinessException("上架数量大于待上架数量");
                }
                //先上库存
                if (invs.Any())
                {
                    var service = _unity.Resolve<InvMoveServiceNew>();
                    // Auto-commit is turned off here; the only commit in this method is the final
                    // one below.
                    service.SetAutoCommit(false);
                    var Temp = new InvMoveDTO
                    {
                        ownerid = ownerId,
                        moveModeSc = options?.MoveModeSC ?? "RFMove",
                        moveTypeSc = options?.MoveTypeSC ?? "Normal",
                        moveReasonSc = options?.MoveReasonSC ?? "Optimize"
                    };
                    // The requested quantity is moved, at most the stock available at the
                    // location. The remainder of the request is then taken from pending tasks.
                    var result = service.GenerateByInvs(Temp, invs, new InvKey { LOC = toLoc }, udf: udf, moveQty: qty < invQty ? qty : invQty);
                    var invResult = service.CreateAndOneClickConfirm(result.Item1, result.Item2);
                    syncResult.Add(new SyncResult { IS_OK = "Y", DATA_ID = invResult, OTHER_INFO = "移动" });
                    // qty is reduced by the whole available amount, not by the moved amount. When
                    // the request was smaller than the stock, the check below keeps the task loop
                    // from running.
                    qty = CommonMethod.GetDecReduce(qty, invQty);
                }
                if (qty > 0)
                {
                    // Lines are consumed in receipt-type priority order, so the order of
                    // receiptTypes decides which receipts are put away first.
                    pds = PutawayTaskSort(pds, rs, receiptTypes);
                    var taskDetails = new List<putaway_task_detail>();
                    decimal? SplitQty = 0;
                    foreach (var pt in pds)
                    {
                        SplitQty = pt.PUTAWAY_QTY;
                        // Tracing qty 15 over sorted lines of 10 and 8: the first line is taken
                        // whole, leaving 5. The second is split into a new line of 5, and the
                        // original keeps 3.
                        if (qty >= SplitQty)
                        {
                            taskDetails.Add(pt);
                            qty = CommonMethod.GetDecReduce(qty, pt.PUTAWAY_QTY);
                        }
                        else
                        {
                            // The split copies the original line and gives it a new GUID and the
                            // remaining quantity. Only the copy is confirmed; the original stays
                            // Processing with the reduced quantity.
                            SplitQty = qty;
                            var newputawayDet = new putaway_task_detail();
                            WmsAutoMapper.Mapper.Map(pt, newputawayDet);
                            newputawayDet.GUID = CommonMethod.GenerateGUID();
                            newputawayDet.PT_STATUS_SC = PutawayStatus.Processing;
                            newputawayDet.PUTAWAY_QTY = SplitQty;
                            CommonMethod.ClearInDtoUserInfo(newputawayDet);
                            AutoFillModelData(newputawayDet);
                            pt.PUTAWAY_QTY = pt.PUTAWAY_QTY - SplitQty;
                            _repo.Insert(newputawayDet);
                            taskDetails.Add(newputawayDet);
                            qty = 0;
                        }
                        // The loop stops as soon as the request is met, so later lines are left
                        // untouched.
                        if (qty == 0)
                        {
                            break;
                        }
                    }
                    // Only lines whose destination differs from toLoc get their inventory
                    // rebooked; lines already aimed there pass straight to confirmation.
                    var recod = _unity.Resolve<InvTransRecord>();
                    foreach (var rkc in taskDetails.GroupBy(n => new { n.RECEIPT_ID, n.PT_LINE_ID }))
                    {
                        foreach (var det in rkc)
                        {
                            //把库存转过来
                            if (det.TO_LOC != toLoc)
                            {
                                //扣减原库记录
                                recod.ExecuteSpInventory(_unitofWork, det, "putaway_task_detail", "N",
                                       SCM.WMS7.DTO.Enum.InvOperationType.PutawayTask, -1 * CommonMethod.GetDecValue(det.PUTAWAY_QTY),
                                       newUnitofWork: unitOfWorkWrap);
                                // The deduction must run while TO_LOC still holds the old location
                                // and the addition after it is changed, so the quantity is shifted
                                // between the two locations.
                                det.TO_LOC = toLoc;
                                recod.ExecuteSpInventory(_unitofWork, det, "putaway_task_detail", "Y",
                                       SCM.WMS7.DTO.Enum.InvOperationType.PutawayTask, CommonMethod.GetDecValue(det.PUTAWAY_QTY),
                                       newUnitofWork: unitOfWorkWrap);
                            }
                        }
                    }

                    //标识入库上架
                    var processor = _unity.Resolve<Common.Processor.PutawayProcessor>();
                    // The processor is given the same unit of work wrapper as the inventory
                    // records above, so its writes go through the same final commit.
                    processor.SetNewUnitofWork(unitOfWorkWrap);
                    var cachetaskDetails = _unity.Resolve<Common.Cache.CacheReceiptRelatedData>();
                    foreach (var rkc in taskDetails.GroupBy(n => n.RECEIPT_ID))
                    {
                        var receiptid = rkc.Key;
                        // Each receipt is registered in the cache before its lines are confirmed,
                        // and one result row is returned per receipt.
                        cachetaskDetails.Register(receiptid, null, null, null);
                        processor.SetProcessData(cachetaskDetails, false);
                        processor.PutawayConfirmNew(rkc.ToList());
                        syncResult.Add(new SyncResult { IS_OK = "Y", DATA_ID = receiptid, OTHER_INFO = "入库" });
                    }
                }
                // The commit runs inside the using block while the lock is still held; if any step
                // above throws, this line is not reached.
                AppServiceCommon.Commit(_unity, () => unitOfWorkWrap.Commit());
            }
            return syncResult;
        }
        /// <summary>
        /// 入库待上架按照传入的入库类型顺序排序
        /// </summary>
        /// <param name="tasks"></param>
        /// <param name="receipts"></param>
        /// <param name="receiptTypes"></param>
        /// <returns></returns>
        private List<putaway_task_detail> PutawayTaskSort(List<putaway_task_detail> tasks, List<receipt> receipts, List<string> receiptTypes)
        {
            // Each type is paired with its index in receiptTypes, so for ["A","B"], lines of B
            // receipts rank after lines of A receipts.
            var tps = receiptTypes.Select(p => new { receiptType = p, index = receiptTypes.IndexOf(p) });
            // The double join drops any task whose receipt or receipt type is absent. OrderBy is
            // stable, so lines of equal rank keep their query order.
            return tasks.Join(receipts, t => t.RECEIPT_ID, r => r.RECEIPT_ID, (t, r) => new { t = t, r = r })
                 .Join(tps, a => a.r.RECEIPT_TYPE_SC, rt => rt.receiptType, (a, rt) => new { a = a, rt = rt })
                 .OrderBy(a => a.rt.index).Select(a => a.a.t).ToList();
        }
    }
}
