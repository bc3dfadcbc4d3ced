/*
 * Moves picked stock between shipping orders according to stored redirect records, and checks
 * imported receipts before they are saved. RedirectedPickInfo loads the redirect records, the pick
 * rows they point at, and the orders and lines behind those picks once up front. It then works
 * through one requested order at a time under a lock and a transaction. For each redirect,
 * SaveSplitPickDetail and SaveSplitAllocatedDetail split the pick rows, then the line quantities
 * change and UpdateOrder recomputes the header. ImportExcute fills the _ownerIds and _ownerList
 * fields and the owner cache first, because CheckImportReceiptData reads them for each receipt.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using AutoMapper;
using Dapper;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using Quantum.FrameWorkCore.DbHelper;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI.Model;
using Quantum.Framework;
using SCM.Contract.Cloud.DTO;
using SCM.Contract.Configration.IService;
using SCM.Contract.Message.DTO;
using SCM.Contract.RoleManage.DTO;
using SCM.Contract.TMS.IService;
using SCM.Contract.WMS7.DTO;
using SCM.Contract.WMS7.DTO.Other;
using SCM.Contract.WMS7.DTO.Search;
using SCM.Contract.WMS7.IService;
using SCM.Contract.WMS7.RequestModel;
using SCM.Contract.WMS7.RequestModel.Other;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Search;
using SCM.WMS7.DTO.Show;
using SCM.WMS7.DTO.Thirdparty;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Excels;
using SCM.WMS7.Service.Extern;
using SCM.WMS7.Service.ExternA;
using SCM.WMS7.Service.Inbound;
using SCM.WMS7.Service.InternalService;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.Service.Report;
using SCM.WMS7.Service.Report.OutStock;
using SCM.WMS7.Service.Report.Stock;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Applications;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Web;
using Autofac.Features.Indexed;
using FluentFTP;
using SCM.Contract.Configration;
using System.Threading;
using Nest;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        ///  客户自定义颗粒度的调配接口(波次)
        /// </summary>     
        public List<SyncResult> RedirectedPickInfo(List<string> orderIds)
        {
            List<SyncResult> result = new List<SyncResult>();
            // Everything later reads these in-memory lists, loaded once before any lock is taken.
            List<temp_redirected_pick_detail> redirectedPicks = _repo.GetByQuery<temp_redirected_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
            List<string> pickIds = redirectedPicks.Select(n => n.FROM_PICK_ID).Distinct().ToList();
            List<string> toPickIds = redirectedPicks.Select(n => n.TO_PICK_ID).Distinct().ToList();
            // Source and target pick ids go into one list so that a single query returns the pick
            // rows on both sides of every redirect.
            pickIds.AddRange(toPickIds);
            List<shipping_pick_detail> pickDetails = _repo.GetByQuery<shipping_pick_detail>(n => pickIds.Contains(n.PICK_ID), true, false);

            // This can include orders other than the requested ones, because a redirect's source
            // pick may belong to another order, so the lines on both sides are available.
            List<string> allOrderIds = pickDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            List<shipping_order_detail> orderDetails = _repo.GetByQuery<shipping_order_detail>(n => allOrderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
            List<shipping_order> orderList = _repo.GetByQuery<shipping_order>(n => allOrderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
            // These hold the current redirect's source and target order and line. Each redirect
            // that finds both picks sets them again before use.
            string fromOrderId = string.Empty;
            decimal? lineId = 0;
            string toOrderId = string.Empty;
            decimal? toLineId = 0;
            foreach (var shippingOrderId in orderIds)
            {
                using (var quantumLockManager = Quantum.FrameWorkCore.Log.FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping",
                    shippingOrderId, lockCondition: Quantum.FrameWorkCore.Log.FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                {
                    quantumLockManager.SetWhId(_whModel.WH_GID);
                    quantumLockManager.Lock();
                    // Each order gets its own transaction, so a failure rolls back only that
                    // order; orders already committed in earlier iterations stay committed.
                    using (var tran = _unitofWork.DataContext.Database.BeginTransaction())
                    {
                        try
                        {
                            // Records whose source and target pick are the same are ignored. An
                            // order with no other records is reported as succeeding without any
                            // change.
                            var sublist = redirectedPicks.Where(n => n.SHIPPING_ORDER_ID == shippingOrderId && n.FROM_PICK_ID != n.TO_PICK_ID).ToList();
                            if (!sublist.Any())
                            {
                                result.Add(new SyncResult()
                                {
                                    IS_OK = "Y",
                                    DATA_ID = shippingOrderId,
                                });
                                continue;
                            }
                            foreach (var redirectedPick in sublist)
                            {
                                // A null QTY is treated as 0.
                                var qty = redirectedPick.QTY.GetValueOrDefault();
                                shipping_pick_detail fromPickDetail = pickDetails.FirstOrDefault(n => n.PICK_ID == redirectedPick.FROM_PICK_ID);
                                shipping_pick_detail toPickDetail = pickDetails.FirstOrDefault(n => n.PICK_ID == redirectedPick.TO_PICK_ID);
                                // A redirect whose pick row is missing is reported and skipped,
                                // while the order's other redirects still run in the same
                                // transaction.
                                if (fromPickDetail == null || toPickDetail == null)
                                {
                                    result.Add(new SyncResult()
                                    {
                                        IS_OK = "N",
                                        DATA_ID = shippingOrderId,
                                        ERROR_MSG = Quantum.FrameWorkCore.WebUI.C.R("拣货明细" + redirectedPick.FROM_PICK_ID + "或" + redirectedPick.TO_PICK_ID + ",已经被删除")
                                    });
                                }
                                else
                                {
                                    fromOrderId = fromPickDetail.SHIPPING_ORDER_ID;
                                    lineId = fromPickDetail.ORDER_LINE_ID;
                                    toOrderId = toPickDetail.SHIPPING_ORDER_ID;
                                    toLineId = toPickDetail.ORDER_LINE_ID;
                                    // The source order and SKU stay locked for the whole redirect,
                                    // and each pick row is locked only while its own split runs.
                                    using (var lockFrom = Quantum.FrameWorkCore.Log.FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", fromOrderId, sku_id: fromPickDetail.SKU_ID,
                                        lockCondition: Quantum.FrameWorkCore.Log.FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                                    {
                                        lockFrom.SetWhId(_whModel.WH_GID);
                                        lockFrom.Lock();
                                        using (var lockpick = Quantum.FrameWorkCore.Log.FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", redirectedPick.FROM_PICK_ID,
                                            lockCondition: Quantum.FrameWorkCore.Log.FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                                        {
                                            lockpick.SetWhId(_whModel.WH_GID);
                                            lockpick.Lock();
                                            // Example: the source pick has PICKED_QTY 10 and qty
                                            // is 4. The source pick keeps 6, and a new pick row on
                                            // the target line has 4 picked and 0 allocated.
                                            SaveSplitPickDetail(fromPickDetail, toPickDetail, qty);
                                        }
                                        using (var lockto = Quantum.FrameWorkCore.Log.FunctionStatusProxyService.QuantumLockManagerProxy.GetQuantumLockManager("Shipping", redirectedPick.TO_PICK_ID,
                                            lockCondition: Quantum.FrameWorkCore.Log.FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                                        {
                                            lockto.SetWhId(_whModel.WH_GID);
                                            lockto.Lock();
                                            // The target pick gives qty of its allocation back to
                                            // the source line as a new row with nothing picked, so
                                            // the source line takes over stock still to pick.
                                            SaveSplitAllocatedDetail(toPickDetail, qty, fromOrderId, lineId);
                                        }
                                        var fromOrderDetail = orderDetails.First(n => n.SHIPPING_ORDER_ID == fromOrderId && n.LINE_ID == lineId);
                                        var toOrderDetail = orderDetails.First(n => n.SHIPPING_ORDER_ID == toOrderId && n.LINE_ID == toLineId);
                                        //更改对应的订单数据
                                        fromOrderDetail.PICKED_QTY = CommonMethod.GetDecReduce(fromOrderDetail.PICKED_QTY, qty);
                                        fromOrderDetail.ALLOCATED_QTY = CommonMethod.GetDecPlus(fromOrderDetail.ALLOCATED_QTY, qty);
                                        fromOrderDetail.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderDetailStatus(fromOrderDetail.SHIPPING_ORDER_ID, fromOrderDetail.LINE_ID, _unity, fromOrderDetail);
                                        toOrderDetail.PICKED_QTY = CommonMethod.GetDecPlus(toOrderDetail.PICKED_QTY, qty);
                                        toOrderDetail.ALLOCATED_QTY = CommonMethod.GetDecReduce(toOrderDetail.ALLOCATED_QTY, qty);
                                        toOrderDetail.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderDetailStatus(toOrderDetail.SHIPPING_ORDER_ID, toOrderDetail.LINE_ID, _unity, toOrderDetail);
                                        // The source order's header is recomputed here because it
                                        // may not be the order being processed; the requested
                                        // order's header is recomputed after the loop.
                                        var fromOrder = orderList.First(n => n.SHIPPING_ORDER_ID == fromOrderId);
                                        var fromOrderDetails = orderDetails.Where(n => n.SHIPPING_ORDER_ID == fromOrderId).ToList();
                                        UpdateOrder(fromOrder, fromOrderDetails);
                                        //record已经处理过
                                        int row = _unitofWork.DataContext.Database.ExecuteSqlRaw("UPDATE temp_redirected_pick_detail  SET FROM_PICK_ID = {0} WHERE GUID = {1} AND QTY ={2} ", redirectedPick.TO_PICK_ID, redirectedPick.GUID, redirectedPick.QTY);
                                        if (row == 0)
                                        {
                                            throw new BusinessException("调配信息" + redirectedPick.GUID + ",数量不匹配");
                                        }
                                    }
                                }
                            }
                            // First throws if the requested order was not loaded, which happens
                            // when none of its picks were found; the catch below reports that as a
                            // failure.
                            var order = orderList.First(n => n.SHIPPING_ORDER_ID == shippingOrderId);
                            var details = orderDetails.Where(n => n.SHIPPING_ORDER_ID == shippingOrderId).ToList();
                            UpdateOrder(order, details);
                            if (sublist.Any())
                            {
                                // Only the records that were processed are deleted.
                                _unitofWork.DataContext.temp_redirected_pick_detail.RemoveRange(sublist);
                            }
                            // The tracked changes are saved before tran.Commit so they are written
                            // inside this order's transaction.
                            _unitofWork.Commit(true);
                            tran.Commit();
                            result.Add(new SyncResult()
                            {
                                IS_OK = "Y",
                                DATA_ID = shippingOrderId,
                            });
                        }
                        catch (Exception ex)
                        {
                            // A failed rollback is only logged, so the context cleanup below still
                            // runs.
                            try
                            {
                                tran.Rollback();
                            }
                            catch (Exception e)
                            {
                                LogEx.LogDebug(e.Message);
                            }
                            try
                            {
                                // The same context serves every order in the loop. Without this
                                // reset, entities that the failed order added or changed would be
                                // saved by the next order's commit. Added entities are detached,
                                // and changed or deleted ones are reloaded from the database.
                                foreach (var entry in _unitofWork.DataContext.ChangeTracker.Entries().Where(n => n.State != EntityState.Unchanged && n.State != EntityState.Detached).ToList())
                                {
                                    if (entry.State == EntityState.Added)
                                    {
                                        entry.State = EntityState.Detached;
                                    }
                                    else
                                    {
                                        entry.Reload();
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                LogEx.LogDebug(e.Message);
                            }
                            // The caller gets the message of the exception that stopped the order,
                            // not any error raised during cleanup.
                            result.Add(new SyncResult()
                            {
                                IS_OK = "N",
                                DATA_ID = shippingOrderId,
                                ERROR_MSG = ex.Message
                            });
                        }
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// qty of the source pick's picked stock goes to the target pick's order line, as a new
        /// pick row split off the source.
        /// </summary>
        private void SaveSplitPickDetail(shipping_pick_detail fromPickDetail, shipping_pick_detail toPickDetail, decimal qty)
        {
            // The new row starts as a field copy of the source pick. It gets a fresh PICK_ID from
            // the number generator and is then moved to the target order line.
            var newPick = CommonMethod.MapData(fromPickDetail, new shipping_pick_detail());
            newPick.PICK_ID = _unity.Resolve<NextNumGenService>().GenNextNumStr("SHIPPING_PICK_DETAIL");
            newPick.SHIPPING_ORDER_ID = toPickDetail.SHIPPING_ORDER_ID;
            newPick.ORDER_LINE_ID = toPickDetail.ORDER_LINE_ID;
            newPick.ALLOCATED_QTY = 0;
            newPick.PICKED_QTY = qty;
            // The source pick keeps the rest of its picked quantity. Both rows have their status
            // recomputed only after the quantities are final.
            fromPickDetail.PICKED_QTY = CommonMethod.GetDecReduce(fromPickDetail.PICKED_QTY, qty);
            _outboundInfoService.CalculatePickDetailStatus(newPick);
            _outboundInfoService.CalculatePickDetailStatus(fromPickDetail);
            AutoFillModelData(newPick);
            _repo.Insert(newPick);
            _repo.Update(fromPickDetail);
        }

        /// <summary>
        /// qty of the target pick's allocation goes to the source order line (fromOrderId, lineId),
        /// which takes over the stock still to pick.
        /// </summary>
        private void SaveSplitAllocatedDetail(shipping_pick_detail toPickDetail, decimal qty, string fromOrderId, decimal? lineId)
        {
            // SaveSplitAllocateDetail splits qty off the target pick's allocation into the
            // returned row. That row is then reassigned to the source order line with nothing
            // picked.
            var newPick = _outboundInfoService.SaveSplitAllocateDetail(_unity, toPickDetail.PICK_ID, qty);
            newPick.SHIPPING_ORDER_ID = fromOrderId;
            newPick.ORDER_LINE_ID = lineId;
            newPick.PICKED_QTY = 0;
            _outboundInfoService.CalculatePickDetailStatus(newPick);
            _outboundInfoService.CalculatePickDetailStatus(toPickDetail);
        }

        /// <summary>
        /// The header totals are sums over the given lines, so the caller must pass every line of
        /// the order. The status is derived from those lines before the order's process data is
        /// updated.
        /// </summary>
        private void UpdateOrder(shipping_order order, List<shipping_order_detail> details)
        {
            order.TOTAL_ORDER_QTY = details.Sum(s => s.ORDER_QTY);//TOTAL_ORDERED_QTY 接口已经没有使用
            order.TOTAL_ALLOCATED_QTY = details.Sum(s => s.ALLOCATED_QTY);
            order.TOTAL_PICKED_QTY = details.Sum(s => s.PICKED_QTY);
            order.TOTAL_SHIPPED_QTY = details.Sum(s => s.SHIPPED_QTY);
            order.ORDER_STATUS_SC = _outboundCommonMethod.GetShippingOrderStatus(order.SHIPPING_ORDER_ID, _unity, details);
            _outboundCommonMethod.UpdateShippingOrderProcess(order, _unity, _repo);
        }

        /// <summary>
        /// 自定义导入
        /// </summary>
        public List<object> ImportExcute(List<object> listObject, string importType, string templateId, string id)
        {
            // Each error entry is a two-item list: the failing receipt and its message.
            var dicErrorList = new List<object>();
            var receiptItemList = listObject.Select(p => p as ReceiptEditDTO).ToList();
            // _ownerIds and _ownerList are instance fields that CheckImportReceiptData reads, so
            // they must be filled before any receipt is checked.
            _ownerIds = receiptItemList.Select(p => p.OWNER_ID).Distinct().ToList();
            //根据查询条件查询货主
            var conditionItems = new List<ConditionItem>();
            conditionItems.Add(new ConditionItem()
            {
                Field = "OWNER_ID",
                Method = QueryMethod.In,
                Value = _ownerIds.ToArray()
            });
            // Owners are fetched in one page of up to 9999, narrowed by the user's owner
            // authority. An unauthorized owner is therefore missing from _ownerList and fails the
            // same way as an unknown one.
            SearchParameters sp = CommonMethod.BuildSearchParameters(9999, conditionItems.ToArray());
            sp.QueryModel.Items.AddRange(CommonMethod.GetUserAuthorityCondition(_unity, "OWNER"));
            _ownerList = _repo.GetByPage<owner>(sp, "", true).ToList();
            // Priming the cache with these owners lets the SKU and rule lookups for each receipt
            // be served from it.
            _cacheOwnerInfo.AddOwners(_ownerList.Select(p => p.OWNER_ID).Distinct().ToArray(), false);
            var errorObjList = new List<object>();
            // Each receipt is checked on its own, so one bad receipt does not stop the checks of
            // the rest.
            for (var i = 0; i < listObject.Count; i++)
            {
                var receiptInfo = listObject[i] as ReceiptEditDTO;
                try
                {
                    CheckImportReceiptData(receiptInfo);
                }
                catch (Exception ex)
                {
                    dicErrorList.Add(new List<object>() { receiptInfo, ex.Message });
                    errorObjList.Add(listObject[i]);
                }
            }
            if (errorObjList.Any())
            {
                // Failed receipts are removed from the caller's list in place, leaving only the
                // receipts that passed, while the returned list says why each one failed.
                listObject.RemoveAll(p => errorObjList.Contains(p));
            }
            return dicErrorList;
        }
        /// <summary>
        /// Throws a BusinessException at the first rule that fails: owner given, owner loaded,
        /// owner description POP, details present, departments set, then per line SKU, quantity,
        /// reorder multiple and department.
        /// </summary>
        private void CheckImportReceiptData(ReceiptEditDTO receiptItem)
        {
            if (string.IsNullOrEmpty(receiptItem.OWNER_ID))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("OWNER_ID") + "不能为空");
            }
            var owner = _ownerList.FirstOrDefault(p => p.OWNER_ID == receiptItem.OWNER_ID);
            if (owner == null)
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("OWNER_ID") + "不存在或没有授权,请检查!");
            }
            // The description is compared case-insensitively, so "pop" passes, while a null
            // description fails.
            if ("POP" != owner.OWNER_DESCRIPTION?.ToUpper())
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("不是POP业务订单,请检查!"));
            }
            if (receiptItem.ReceiptDetailList == null || !receiptItem.ReceiptDetailList.Any())
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("没有订单明细,请检查!"));
            }
            if (string.IsNullOrEmpty(owner.OWNER_UDF4))
            {
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("货主上的部门信息未维护[OWNER_UDF4],请检查!"));
            }
            // OWNER_UDF4 is read as a comma-separated list of department ids with no trimming, so
            // "A, B" yields "A" and " B".
            var departIds = owner.OWNER_UDF4.Split(',').ToList();
            // SKU and SKU-rule data for this receipt's distinct SKUs are loaded into the cache
            // before the per-line lookups below.
            _cacheOwnerInfo.AddSkus(receiptItem.OWNER_ID, receiptItem.ReceiptDetailList.Select(p => p.SKU_ID).Distinct().ToArray());
            _cacheOwnerInfo.AddSkuRules(receiptItem.OWNER_ID, receiptItem.ReceiptDetailList.Select(p => p.SKU_ID).Distinct().ToArray());
            foreach (var detail in receiptItem.ReceiptDetailList)
            {
                var sku = _cacheOwnerInfo.GetSku(receiptItem.OWNER_ID, detail.SKU_ID, false);
                if (sku == null)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("货品不存在,请检查!"));
                }
                if (detail.EXPECTED_QTY <= 0)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("预期量不能小于等于0,请检查!"));
                }
                var skuRule = _cacheOwnerInfo.GetSkuRule(receiptItem.OWNER_ID, detail.SKU_ID);
                // A missing rule, or a minimum reorder quantity that is null, zero or negative, is
                // rejected, so the remainder check below never divides by zero.
                if (skuRule == null || (skuRule.MIN_REORDER_QTY ?? 0) <= 0)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("货品的最小订货量维护有误,请检查!"));
                }
                // Example: with MIN_REORDER_QTY 6, an expected quantity of 12 passes, while 10
                // leaves a remainder of 4 and fails.
                if (detail.EXPECTED_QTY % (skuRule.MIN_REORDER_QTY ?? 0) != 0)
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("货品的入库数量不是最小包装单位的整数倍,请检查!"));
                }
                // The line's LOT_ATTR15 must match one of the owner's department ids exactly.
                if (!departIds.Contains(detail.LOT_ATTR15))
                {
                    throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("订单货品" + detail.SKU_ID + "对应的部门没有授权,请检查!"));
                }

            }


        }
    }
}
