/*
 * Exposes warehouse operations: reading RF count details, closing receipts, and allocating,
 * picking and cancelling outbound orders. Most methods resolve a service from `unity` or pass
 * straight through to `_outboundInfoService`. Receipts can be closed in two ways.
 * `BatchCloseReceipt` closes the whole list in one transaction. `BatchCloseReceiptAsPossible`
 * locks every receipt, filters out the blocked ones, then closes the rest one transaction each and
 * reports every outcome as a `SyncResult`. In both paths `_unitofWork` is committed before the
 * database transaction, and on failure it is reset before the rollback.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.dto;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework.Infrastructure;
using SCM.Contract.Cloud.IService;
using SCM.RoleManage.DTO;
using SCM.RoleManage.IService;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Api.Request;
using SCM.WMS7.DTO.Api.Response;
using SCM.WMS7.DTO.Common;
using SCM.WMS7.DTO.Message;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.SendTask;
using SCM.WMS7.Model.Dictionary;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.DataProcessor;
using SCM.WMS7.Service.Common.Interface;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Implement;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.IService.Bser;
using SCM.WMS7.Service.Implement.SerialNumberModule.Service.Implement;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, SCM.WMS7.Service.IService.IInternalBaseInfoService
    {
        #region 获取RF盘点明细
        /// <summary>
        /// 获取RF盘点明细
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public ApiResult<InvCountDetailRes> GetInvCountDetail(SearchParameters request)
        {
            // `resultCode` starts at 0 and becomes 99 only when the lookup throws, so callers
            // check the code and `msg` instead of catching an exception.
            ApiResult<InvCountDetailRes> result = new ApiResult<InvCountDetailRes> { resultCode = 0 };
            try
            {
                var src = unity.Resolve<InventoryService>().GetInvCountDetail(request);
                result.data = src;
            }
            catch (Exception ex)
            {
                // The exception text is appended to the fixed message before it goes through
                // `C.R`, so the cause reaches the caller in `msg`.
                result.msg = C.R("获取RF盘点明细信息异常：" + ex.Message);
                result.resultCode = 99;
            }
            return result;
        }

        /// <summary>
        /// Carries the IDs of receipts flagged as palletized; the detail query in
        /// `BatchCloseReceiptAsPossible` reads the list through this object.
        /// </summary>
        private class PalletizedReceiptHolder
        {
            public List<string> receiptIdsWithPalletized;
        }
        /// <summary>
        /// 批量关单,异常或者失败则回退,事务性保障。
        /// </summary>
        /// <param name="receiptIdList"></param>
        public void BatchCloseReceipt(List<string> receiptIdList)
        {
            // One `ReceiptService` instance is reused for every receipt, so all `Close` calls run
            // before the single commit below.
            var rs = unity.Resolve<ReceiptService>();
            // A single transaction spans the whole list, so a failure on any receipt also undoes
            // the receipts closed before it. With an empty list the loop is skipped and the
            // commits still run.
            using (var trans = _unitofWork.DataContext.Database.BeginTransaction())
            {
                try
                {
                    foreach (var r in receiptIdList)
                    {
                        rs.Close(r);
                    }
                    //统一提交
                    _unitofWork.Commit(true);
                    //提交单据事务
                    trans.Commit();
                }
                catch (Exception ex)
                {
                    // The full exception is serialized to JSON and logged before cleanup starts.
                    LogEx.LogInfo(string.Format("批量关单异常:{0}", JsonConvert.JsonSerializer(ex, false)));
                    // The context is reset before the transaction is rolled back. Errors in this
                    // cleanup are only logged at debug level, so the original exception is still
                    // the one that propagates.
                    try
                    {
                        //上下文清理，撤销之前的所有更改，包括师徒操作
                        _unitofWork.Reset();
                        //撤销事务
                        trans.Rollback();
                    }
                    catch (Exception ex2)
                    {
                        LogEx.LogDebug(ex2.Message);
                    }
                    // Rethrowing tells the caller that nothing in the batch was committed.
                    throw ex;
                }
            }
        }
        /// <summary>
        /// 批量关闭收货单，尽力而为，失败了的返回回去
        /// </summary>
        /// <param name="receiptIds"></param>
        public List<SyncResult> BatchCloseReceiptAsPossible(List<string> receiptIds)
        {
            // Collects one entry per distinct receipt ID. Blocked receipts are added first, then
            // the outcome of each close attempt in input order.
            List<SyncResult> res = new List<SyncResult>();
            // One lock manager under "ReceiptProcessing" with `RetryOneTimes` wraps the whole
            // method. The warehouse ID is set on it before any receipt is locked.
            using (var elock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("ReceiptProcessing", "", null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes, null, null, null))
            {
                elock.SetWhId(SCM.WMS7.Service.Common.CommonMethod.GetWhGid(unity)); //预锁多库位

                foreach (var receiptId in receiptIds)
                {
                    // Each receipt ID is initialised and locked with `NoWait` in turn. Every
                    // receipt in the list goes through this before any receipt data is read or
                    // changed.
                    elock.Init(receiptId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null);
                    elock.Lock();
                }

                CrudRepositoryBase repo = unity.Resolve<CrudRepositoryBase>();

                // Receipts are loaded once in bulk; each close later picks its entity from this
                // list rather than querying again.
                var receipts = repo.GetByIDs<receipt>(n => n.RECEIPT_ID, receiptIds, false);
                var holder = new PalletizedReceiptHolder();

                // Finds the requested receipts whose process record has `IS_RECEIPT_PALLETIZED ==
                // "Y"`.
                holder.receiptIdsWithPalletized = repo.GetQueryableByQuery<receipt_process>(n => receiptIds.Contains(n.RECEIPT_ID) && n.IS_RECEIPT_PALLETIZED == "Y", false).Select(n => n.RECEIPT_ID).ToList();
                // A palletized receipt is blocked when any of its details has `PALLETIZED_QTY`
                // greater than `RECEIVED_QTY`. For example, palletized 10 with received 8 blocks
                // the receipt, while 10 and 10 does not. `Distinct` keeps one ID per receipt even
                // when several of its details fail.
                var receiptIdsWithPalletizedAndDetailNotCompleteList = repo.GetQueryableByQuery<receipt_detail>(n => holder.receiptIdsWithPalletized.Contains(n.RECEIPT_ID) && n.PALLETIZED_QTY > n.RECEIVED_QTY, false).Select(n => n.RECEIPT_ID).Distinct().ToList(); ;


                // Blocked receipts are reported as `IS_OK = "N"` and are never passed to `Close`.
                foreach (var item in receiptIdsWithPalletizedAndDetailNotCompleteList)
                {
                    res.Add(new SyncResult
                    {
                        DATA_ID = item,
                        IS_OK = "N",
                        ERROR_MSG = "存在未收货的码盘明细"
                    });
                }

                var service = unity.Resolve<ReceiptService>();
                // `Except` removes the blocked IDs and also collapses duplicate IDs in
                // `receiptIds`, so each remaining receipt is closed at most once.
                foreach (var receiptId in receiptIds.Except(receiptIdsWithPalletizedAndDetailNotCompleteList))
                {
                    // Each receipt gets its own ReadCommitted transaction. A failing receipt rolls
                    // back alone, and earlier successes stay committed.
                    using (var trans = _unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
                    {
                        try
                        {
                            // The shared service is re-initialised with the matching preloaded
                            // receipt before every `Close`. `FirstOrDefault` passes null if the
                            // bulk load did not return that ID.
                            service.Init(receipts.FirstOrDefault(n => n.RECEIPT_ID == receiptId));
                            service.Close(receiptId);

                            // The unit of work commits before the transaction, and the success row
                            // is added only after both commits succeed.
                            _unitofWork.Commit(true);
                            trans.Commit();

                            res.Add(new SyncResult
                            {
                                DATA_ID = receiptId,
                                IS_OK = "Y",
                            });
                        }
                        catch (Exception ex)
                        {
                            // A failure is recorded with the exception message and the loop moves
                            // on to the next receipt; nothing is rethrown.
                            res.Add(new SyncResult
                            {
                                DATA_ID = receiptId,
                                IS_OK = "N",
                                ERROR_MSG = ex.Message
                            });
                            LogEx.LogError(string.Format("批量关单异常:{0}", JsonConvert.JsonSerializer(ex, false)));
                            // Same cleanup order as `BatchCloseReceipt`, but cleanup errors are
                            // logged at error level.
                            try
                            {
                                //上下文清理，撤销之前的所有更改，包括师徒操作
                                _unitofWork.Reset();
                                //撤销事务
                                trans.Rollback();
                            }
                            catch (Exception ex2)
                            {
                                LogEx.LogError(ex2);
                            }
                        }
                    }
                }
            }
            return res;
        }






		/// <summary>
        /// 自动分配任务
        /// </summary>
        /// <param name="shippingOrderIdList"></param>
        /// <param name="wh"></param>
        /// <param name="allocateRuleId"></param>
        /// <param name="rotationRuleId"></param>
        /// <returns></returns>
        public List<SyncResult> AutoAllocate(string shippingOrderIdList, WHConfigQueryDTO wh, string allocateRuleId, string rotationRuleId = null)
        {
            // Both rule IDs are validated before any state is set on `_outboundInfoService`, so an
            // unknown ID throws without changing it.
            CheckAllocateRuleIdExist(allocateRuleId);
            CheckRotationRuleIdExist(rotationRuleId);
            // The rule choices are stored on the shared outbound service and take effect in the
            // `AutoAllocate` call that follows. A null rotation rule ID is passed on unchanged.
            _outboundInfoService.AssignAllocateRuleId = allocateRuleId;
            _outboundInfoService.SetRotationRuleId(rotationRuleId);
            return _outboundInfoService.AutoAllocate(shippingOrderIdList, wh, null, false);
        }

        /// <summary>
        /// A null or empty ID means no rule was given and passes. Otherwise the cached allocate
        /// rule must exist, or a `BusinessException` naming the field and the ID is thrown.
        /// </summary>
        private void CheckAllocateRuleIdExist(string allocateRuleId)
        {
            if (string.IsNullOrEmpty(allocateRuleId))
            {
                return;
            }
            if (unity.Resolve<CacheRuleInfo>().GetAllocateRule(allocateRuleId) == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ALLOCATE_RULE_ID"), allocateRuleId));
            }
        }

        /// <summary>
        /// Same check as for the allocate rule, but looks the ID up with `GetRatationRule`.
        /// </summary>
        private void CheckRotationRuleIdExist(string rotationRuleId)
        {
            if (string.IsNullOrEmpty(rotationRuleId))
            {
                return;
            }
            if (unity.Resolve<CacheRuleInfo>().GetRatationRule(rotationRuleId) == null)
            {
                throw new BusinessException(string.Format(C.R("{0}[{1}]不存在或已删除"), C.R("ROTATION_RULE_ID"), rotationRuleId));
            }
        }

        /// <summary>
        /// 取消分配
        /// </summary>
        /// <param name="shippingOrderIdList"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> CancelAllocate(string shippingOrderIdList, WHConfigQueryDTO wh)
        {
            return _outboundInfoService.CancelAllocate(shippingOrderIdList, wh, null, null);
        }

        /// <summary>
        /// RF调用的自动拣货接口
        /// </summary>
        /// <param name="shippingOrderIdList"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> AutoPickResult(string shippingOrderIdList, WHConfigQueryDTO wh)
        {
            return _outboundInfoService.AutoPick(shippingOrderIdList, wh);
        }

        /// <summary>
        /// 取消分配（拣货任务级别）
        /// </summary>
        /// <param name="pickIds"></param>
        public void CancelAllocate(List<string> pickIds)
        {
            var coreRepository = unity.Resolve<CrudRepositoryBase>();
            var service = unity.Resolve<AllocationAppService>();
            // Only details of the given picks whose `ORDER_STATUS_SC` is 10 are candidates; picks
            // in any other status are skipped silently.
            var canCancelPickDetails = coreRepository.GetByQuery<shipping_pick_detail>(q => pickIds.Contains(q.PICK_ID) && q.ORDER_STATUS_SC == 10, true, true);
            // When no detail qualifies, the whole call fails with `NOT_NEED_PROCESSED_DATA`
            // instead of returning quietly.
            if (!canCancelPickDetails.Any())
            {
                throw new BusinessException("NOT_NEED_PROCESSED_DATA");
            }

            var failInfoList = new List<string>();
            //按发运单分组
            foreach (var item in canCancelPickDetails.GroupBy(g => g.SHIPPING_ORDER_ID))
            {
                // Each shipping order is cancelled separately, so a failure in one group does not
                // stop the groups after it.
                try
                {
                    service.CancelAllocateAsPossible(item.Key, null, item.Select(s => s.PICK_ID).ToList());
                }
                catch (Exception ex)
                {
                    // Each failure becomes "SHIPPING_ORDER:id,CancelAllocaFail,message", with the
                    // two labels passed through `C.R`.
                    failInfoList.Add(C.R("SHIPPING_ORDER") + ":" + item.Key + "," + C.R("CancelAllocaFail") + "," + ex.Message);
                }
            }
            // All collected failures are joined with ";" and thrown after every group has been
            // tried. This method does not undo the groups that succeeded.
            if (failInfoList.Any())
            {
                throw new BusinessException(string.Join(";", failInfoList.ToArray()));
            }
        }

        /// <summary>
        /// Both branches run the same steps. They read the `receipt_detail_lpn` rows for the LPN,
        /// require exactly one distinct SKU, then list the inventory view rows for that SKU.
        /// </summary>
        public List<VInvLotLocLpnCaseQueryDTO> GetMergeInfo(string lpn_id, string type)
        {
            var repo = unity.Resolve<CrudRepository<vinv_lot_loc_lpn_case>>();
            if (type == "PALLETIZED_DETAIL")
            {
                var qc = new SearchParameters();
                // A page size of 9999 caps how many rows each query returns.
                qc.PageInfo.PageSize = 9999;
                // The LPN is matched with `EqualSensitive`, while the SKU below is matched with
                // `Equal`.
                qc.QueryModel.Items.Add(new ConditionItem { Field = "LPN_ID", Method = QueryMethod.EqualSensitive, Value = lpn_id });
                var skuList = unity.Resolve<CrudRepository<receipt_detail_lpn>>().GetByPage(qc, "", false).ToList().Select(x => x.SKU_ID)
                    .Distinct().ToList();
                // Zero SKUs or more than one both throw. For example, an LPN holding SKUs A and B
                // gives a count of 2 and is rejected.
                if (skuList.Count != 1)
                {
                    throw new BusinessException(C.R("不允许并架"));
                }
                var qc2 = new SearchParameters();
                qc2.PageInfo.PageSize = 9999;
                qc2.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.Equal, Value = skuList[0] });
                var infoList = repo.GetByPage(qc2, "", false).ToList();

                foreach (var item in infoList)
                {
                    // `HOLD_QTY` becomes the number of rows sharing this row's LOC, LPN_ID and
                    // SKU_ID, not a quantity sum. If three rows share location L1 and LPN P1, each
                    // gets 3.
                    item.HOLD_QTY = infoList.Where(x => x.LOC == item.LOC && x.LPN_ID == item.LPN_ID && x.SKU_ID == item.SKU_ID).Count();
                }

                return WmsAutoMapper.Mapper.Map<List<vinv_lot_loc_lpn_case>, List<VInvLotLocLpnCaseQueryDTO>>(infoList);
            }
            // Path for any type other than "PALLETIZED_DETAIL"; it repeats the steps above.
            var qc1 = new SearchParameters();
            qc1.PageInfo.PageSize = 9999;
            qc1.QueryModel.Items.Add(new ConditionItem { Field = "LPN_ID", Method = QueryMethod.EqualSensitive, Value = lpn_id });
            var skuList1 = unity.Resolve<CrudRepository<receipt_detail_lpn>>().GetByPage(qc1, "", false).ToList().Select(x => x.SKU_ID)
                    .Distinct().ToList();
            if (skuList1.Count != 1)
            {
                throw new BusinessException(C.R("不允许并架"));
            }
            var qc3 = new SearchParameters();
            qc3.PageInfo.PageSize = 9999;
            qc3.QueryModel.Items.Add(new ConditionItem { Field = "SKU_ID", Method = QueryMethod.Equal, Value = skuList1[0] });
            var infoList1 = repo.GetByPage(qc3, "", false).ToList();
            foreach (var item in infoList1)
            {
                item.HOLD_QTY = infoList1.Where(x => x.LOC == item.LOC && x.LPN_ID == item.LPN_ID && x.SKU_ID == item.SKU_ID).Count();
            }

            return WmsAutoMapper.Mapper.Map<List<vinv_lot_loc_lpn_case>, List<VInvLotLocLpnCaseQueryDTO>>(infoList1);
        }

        /// <summary>
        /// PC按锁拣货。基本等价于RF的按锁拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="pickIds"></param>
        /// <param name="wh"></param>
        public string DetailtPickByLot(string shippingOrderId, string pickIds, WHConfigQueryDTO wh)
        {
            // Makes the same call as `DetailAutoPick` below, with the same three empty strings, so
            // the two methods behave identically.
            return _outboundInfoService.DetailAutoPick(shippingOrderId,pickIds,"","","",wh);
        }

        /// <summary>
        /// PC自动拣货
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="pickIds"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public string DetailAutoPick(string shippingOrderId, string pickIds, WHConfigQueryDTO wh)
        {
            return _outboundInfoService.DetailAutoPick(shippingOrderId, pickIds,"","","", wh);
        }

        /// <summary>
        /// PC取消分配
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="pickIds"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public List<SyncResult> DetailCancelAllocate(string shippingOrderId, string pickIds, WHConfigQueryDTO wh)
        {
            return _outboundInfoService.DetailCancelAllocate(shippingOrderId, pickIds, wh);
        }

        /// <summary>
        /// PC自动分配
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lienid"></param>
        /// <param name="wh"></param>
        /// <returns></returns>
        public string DetailAutoAllocate(string shippingOrderId, string lienid, WHConfigQueryDTO wh)
        {
            return _outboundInfoService.DetailAutoAllocate(shippingOrderId, lienid, wh);
        }

        /// <summary>
        /// PC手动分配
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="lienid"></param>
        /// <param name="allocateQty"></param>
        /// <param name="unity"></param>
        /// <returns></returns>
        public string DetailManualAllocate(string shippingOrderId, decimal lienid, decimal allocateQty, IWmsWorkContext unity)
        {
            // Passes on the `unity` parameter, which hides the class's own `unity` field inside
            // this method.
            return _outboundInfoService.DetailManualAllocate(shippingOrderId, lienid, allocateQty, unity);
        }

        /// <summary>
        /// 按库存唯一键拣货，用于盘点后拉单
        /// </summary>
        /// <param name="shippingOrderId"></param>
        /// <param name="qty"></param>
        /// <param name="invUnique"></param>
        /// <param name="options"></param>
        public void PickByInvUniqueKeyNew(string shippingOrderId, decimal qty, InvUniqueDTO invUnique, ShippingOrderOptions options = null)
        {
            var pickAppSvc = unity.Resolve<PickAppService>();
            var pkByInvUniqueKeyProc = unity.Resolve<PickByInvUniqueKeyProcess>();

            // The "Pick" lock is keyed on `invUnique.UniqueKey` with `NoWait`, and the warehouse
            // ID is set before `Lock`. A null `invUnique` fails here, before anything is locked.
            using (var elock = FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Pick", invUnique.UniqueKey, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait, null, null, null))
            {
                elock.SetWhId(CommonMethod.GetWhGid(unity)); //预锁多库位
                elock.Lock();
                // The order matters. The processor is initialised and its related data loaded
                // before it is attached to `pickAppSvc`, and only then is its SKU ID read for the
                // manual allocate-and-pick call.
                pkByInvUniqueKeyProc.Init(shippingOrderId, qty, invUnique);
                pkByInvUniqueKeyProc.SetRelatedData();
                pickAppSvc.SetGenerateShippingPickDetailProcess(pkByInvUniqueKeyProc);
                pickAppSvc.ManualAllcationAndPick(shippingOrderId, pkByInvUniqueKeyProc.GetUniqueInvSkuId(), options, null, null);
            }
        }
        #endregion
    }
}
