/*
 * Runs bulk warehouse operations for one partial service class: automatic receiving and one-click
 * shipping of order batches, a paged pick-list search with available inventory added, batch
 * pick-and-ship of posted pick lines, copying available stock into shipping line UDF fields, and
 * marking receipts or shipping orders as confirmed. The two batch methods resolve processors,
 * caches and the unit of work from the container and return per-order SyncResult rows instead of
 * throwing. Receiving and pick-to-ship take warehouse-scoped locks before any processing.
 */
using Autofac;
using FunctionStatusProxyService;
using Quantum.Applications;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Service.Common.ApplicationService;
using Microsoft.EntityFrameworkCore.Storage;
using SCM.WMS7.DTO.Edit;
using ReceivingProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.ReceivingProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class PELRIRELService : BaseService, ICYTJFService, IAppService, ICustomizedAllocateStrategy
    {
        /// <summary>
        /// 自动收货
        /// </summary>
        List<SyncResult> AutoReceving(List<receipt> receiptList)
        {
            // Receives a batch in a single all-or-nothing save: each receipt is locked first, all
            // locked receipts are processed, and one commit at the end writes them together.
            // Receipts that fail to lock get their own "N" result; the rest share one result whose
            // DATA_ID is their comma-joined ids.
            List<SyncResult> results = new List<SyncResult>();
            List<string> receiptIds = receiptList.Select(p => p.RECEIPT_ID).ToList();
            ReceivingProcessor orderProcessor = _unity.Resolve<ReceivingProcessor>();
            UnitOfWorkWrap<scmwmsContext> unitOfWorkWrap = _unity.Resolve<UnitOfWorkWrap<scmwmsContext>>();

            List<string> receiptIds2 = new List<string>(); ;

            using QuantumLockManagerProxy op = QuantumLockManagerProxy.GetQuantumLockManager("Receiving");
            // Locks are scoped to the current warehouse; the single proxy is re-initialised for
            // each receipt and is disposed by the using declaration only when the method returns,
            // after the commit.
            op.SetWhId(CommonMethod.GetWhGid(_unity));
            foreach (var item in receiptIds)
            {
                try
                {
                    // Any exception from Init or Lock lands in the catch below, so that receipt
                    // gets its own "N" result and is left out of receiptIds2.
                    op.Init(item, null, QuantumLockManagerProxy.LockCondition.NoWait);
                    op.Lock();
                    receiptIds2.Add(item);
                }
                catch (Exception ex)
                {
                    SyncResult result = new SyncResult()
                    {
                        IS_OK = "N",
                        DATA_ID = item,
                        ERROR_MSG = ex.Message
                    };
                    results.Add(result);
                    continue;
                }
            }

            // If no receipt could be locked there is nothing to process, so only the per-receipt
            // failures are returned.
            if (receiptIds2.Count == 0)
            {
                return results;
            }

            // Auto-commit is turned off before any Exceute call, so the commit after the loop is
            // where the batch is written.
            orderProcessor.SetIsAutoCommit(false);
            foreach (var item in receiptIds2)
            {
                try
                {
                    orderProcessor.Exceute(item);
                }
                catch (Exception ex)
                {
                    // The failed receipt may have left part of its changes pending, and the batch
                    // is saved only as a whole, so nothing is saved and the batch is reported as
                    // one "N" result, as a commit failure is.
                    unitOfWorkWrap.Reset();
                    results.Add(new SyncResult()
                    {
                        IS_OK = "N",
                        DATA_ID = string.Join(',', receiptIds2),
                        ERROR_MSG = item + ":" + ex.Message
                    });
                    return results;
                }
            }

            using IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction();
            // The unit-of-work commit runs inside a database transaction opened on the same
            // context, and the transaction commit after it decides whether the batch is kept.
            try
            {
                unitOfWorkWrap.Commit();
                transaction.Commit();

                // Success is one "Y" row covering every processed receipt; for example, locks on A
                // and C but not on B give an "N" for B and a "Y" with DATA_ID "A,C".
                SyncResult result = new SyncResult()
                {
                    IS_OK = "Y",
                    DATA_ID = string.Join(",", receiptIds2)
                };
                results.Add(result);
            }
            catch (Exception ex)
            {
                try
                {
                    // Rollback is wrapped so that a failure of its own is only logged at debug
                    // level and the original commit error is still logged and reported.
                    transaction.Rollback();
                }
                catch (Exception eex)
                {
                    LogEx.LogDebug(eex.Message);
                }
                LogEx.LogInfo(("订单:" + string.Join(',', receiptIds2) + ",AutoReceving,异常:" + ex.JsonSerializer(false)).R());
                SyncResult result = new SyncResult()
                {
                    IS_OK = "N",
                    DATA_ID = string.Join(',', receiptIds2),
                    ERROR_MSG = ex.Message
                };
                results.Add(result);
            }
            return results;
        }

        /// <summary>
        /// 一键发货
        /// </summary>
        List<SyncResult> AutoShipping(List<shipping_order> shippingList)
        {
            // Ships each order on its own: related data for the whole batch is cached once, then
            // each order is processed and committed separately, so a failing order gives an "N"
            // row for that order only and the loop goes on.
            List<SyncResult> results = new List<SyncResult>();
            List<string> shippingOrderIds = shippingList.Select(p => p.SHIPPING_ORDER_ID).ToList();
            UnitOfWorkWrap.UsingNewTracking();
            CacheShippingOrderRelatedData cacheShippingOrderRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
            CacheOwnerInfo cacheOwnerInfo = _unity.Resolve<CacheOwnerInfo>();

            IOneClickShippingProcess process = _unity.Resolve<IOneClickShippingProcess>();
            process.Init(null);

            // InitData and Fill load data for all orders up front; Register is called for each
            // order before GetDetails and GetDetailSkuIds, which take no id, so it has to come
            // first.
            cacheShippingOrderRelatedData.InitData(shippingList);
            cacheShippingOrderRelatedData.Fill(shippingOrderIds);

            // The detached-commit setting is switched on only for batches of more than 50 orders;
            // batches of 50 or fewer pass false.
            UnitOfWorkWrap.SetDetachedCommitted(shippingList.Count > 50);

            foreach (shipping_order item in shippingList)
            {
                UnitOfWorkWrap.ProhibitCommit();

                cacheShippingOrderRelatedData.Register(item.SHIPPING_ORDER_ID);

                try
                {
                    List<shipping_order_detail> details = cacheShippingOrderRelatedData.GetDetails();

                    UnitOfWorkWrap.Trackings(details);
                    UnitOfWorkWrap.TrackingOrder(cacheShippingOrderRelatedData);
                    // Outbound SKU info is cached under the SKU owner when the order has one,
                    // otherwise under the order owner.
                    var owner = item.SKU_OWNER_ID ?? item.OWNER_ID;
                    var skus = cacheShippingOrderRelatedData.GetDetailSkuIds();
                    cacheOwnerInfo.CacheOutboundSkuInfos(owner, skus);
                    process.Exceute(item.SHIPPING_ORDER_ID);

                    // The commit sits inside the try after Exceute, so an order's changes are
                    // committed only when its processing succeeded.
                    AppServiceCommon.Commit(this);

                    SyncResult result = new SyncResult()
                    {
                        IS_OK = "Y",
                        DATA_ID = item.SHIPPING_ORDER_ID
                    };
                    results.Add(result);

                }
                catch (Exception ex)
                {
                    LogEx.LogInfo(("订单:" + item.SHIPPING_ORDER_ID + ",AutoShipping,异常:" + ex.JsonSerializer(false)).R());
                    SyncResult result = new SyncResult()
                    {
                        IS_OK = "N",
                        DATA_ID = item.SHIPPING_ORDER_ID,
                        ERROR_MSG = ex.Message
                    };
                    results.Add(result);
                }
            }
            return results;
        }

        /// <summary>
        /// Returns one page of pick rows grouped by shipping order, location and SKU, with summed
        /// allocated, picked and shipped quantities and the SKU's available inventory. Optional
        /// zone and location-category filters are resolved to the matching LOC values and added to
        /// the caller's conditions as an In condition.
        /// </summary>
        public List<object> SearchPickInfo(SearchParameters searchParam, string zoneId = null, string locCategory = null)
        {
            var zoneLocWhere = new DefaultLambdaExpression<location>();
            bool hasZoneLoc = false;

            if (!string.IsNullOrEmpty(zoneId))
            {
                zoneLocWhere.Append(nameof(location.ZONE_ID), zoneId);
                hasZoneLoc = true;
            }

            if (!string.IsNullOrEmpty(locCategory))
            {
                zoneLocWhere.Append(nameof(location.LOC_CATEGORY_SC), locCategory);
                hasZoneLoc = true;
            }

            // A null searchParam becomes an empty one; a passed object has its conditions and
            // paging changed in place.
            searchParam = searchParam ?? new SearchParameters();
            if (hasZoneLoc)
            {
                // When both filters are given, a location must match both to be included.
                var zoneLocs = _repo.GetQueryableByQuery(zoneLocWhere.GetExpression()).Select(n => n.LOC).ToArray();
                searchParam.QueryModel.Items.Add(new ConditionItem(nameof(v_shipping_pick_list.LOC), QueryMethod.In, zoneLocs));
            }

            // Rows are grouped by order, LOC and SKU, so five times the page size is fetched for
            // each page up to this one, from the first row, and Skip/Take cut out this page's
            // groups. For example, page 2 of size 20 reads 200 rows and returns groups 21 to 40.
            int ps = searchParam.PageInfo.PageSize;
            int skip = (searchParam.PageInfo.CurrentPage - 1) * ps;
            searchParam.PageInfo.PageSize = (skip + ps) * 5;
            searchParam.PageInfo.CurrentPage = 1;
            var picts = _repo.GetByPage<v_shipping_pick_list>(searchParam).ToList();
            var dicInv = InitDicInv(picts);
            var res = picts.GroupBy(n => new { n.SHIPPING_ORDER_ID, n.LOC, n.SKU_ID })
                .Select(g =>
                {
                    var shippingOrderId = g.Key.SHIPPING_ORDER_ID;
                    var loc = g.Key.LOC;
                    var skuId = g.Key.SKU_ID;
                    var skuName = g.First().SKU_NAME;

                    var allocatedQty = g.Sum(p => p.ALLOCATED_QTY);
                    var pickedQty = g.Sum(p => p.PICKED_QTY);
                    var shippedQty = g.Sum(p => p.SHIPPED_QTY);
                    // SKUs missing from the inventory map show 0; the map is keyed by SKU alone,
                    // so every location of a SKU shows the same figure.
                    var availableQty = !dicInv.ContainsKey(g.Key.SKU_ID) ? 0 : dicInv[g.Key.SKU_ID];

                    return new
                    {
                        SHIPPING_ORDER_ID = shippingOrderId,
                        LOC = loc,
                        SKU_ID = skuId,
                        SKU_NAME = skuName,
                        ALLOCATED_QTY = allocatedQty,
                        PICKED_QTY = pickedQty,
                        SHIPPED_QTY = shippedQty,
                        AVAILABLE_QTY = availableQty
                    };
                })
                .Skip(skip)
                .Take(ps)
                .ToList<object>();
            return res;
        }

        /// <summary>
        /// Builds a SKU-to-available-quantity map for the fetched pick rows. Each distinct LOC gets
        /// its own OR group pairing that LOC with the SKUs picked there, plus an AVAILABLE_QTY
        /// greater-than-zero condition outside the groups, and at most five times the pick-row
        /// count is read. For example, rows at L1 (SKUs A and B) and L2 (A) give groups "Id,1" and
        /// "Id,2", and A's entry sums its stock at both locations.
        /// </summary>
        Dictionary<string, decimal?> InitDicInv(List<v_shipping_pick_list> picts)
        {
            SearchParameters sp = new SearchParameters();
            sp.PageInfo.PageSize = picts.Count * 5;

            int i = 0;
            string orGroup = string.Empty;
            sp.QueryModel.Items.Add(new ConditionItem(nameof(vinventory.AVAILABLE_QTY), QueryMethod.Greater, 0));

            foreach (var group in picts.GroupBy(n => n.LOC))
            {
                // i is incremented before use, so group names start at "Id,1".
                orGroup = $"Id,{i += 1}";
                var skus = group.Select(n => n.SKU_ID).Distinct().ToArray();

                sp.QueryModel.Items.Add(new ConditionItem { Field = nameof(vinventory.LOC), Method = QueryMethod.Equal, Value = group.Key, OrGroup = orGroup });
                sp.QueryModel.Items.Add(new ConditionItem { Field = nameof(vinventory.SKU_ID), Method = QueryMethod.In, Value = skus, OrGroup = orGroup });
            }
            // AVAILABLE_QTY is nullable; Sum over nullable decimals skips nulls, so a SKU whose
            // values are all null maps to 0.
            var invs = _repo.GetByPage<vinventory>(sp).ToList().GroupBy(n => n.SKU_ID)
                .ToDictionary(n => n.Key, n => n.Sum(p => p.AVAILABLE_QTY));
            return invs;
        }

        /// <summary>
        /// 批量拣货发货
        /// </summary>
        public void BatchPickedAndShipped(List<ShippingPickBindingContainerDTO> picks)
        {
            // Finds the pick details matching each posted (shipping order, SKU, LOC) triple, each
            // triple in its own OR group "X,0", "X,1" and so on, reading at most five times the
            // number of posted rows. The field names come from the DTO's properties through
            // nameof.
            SearchParameters sp = new SearchParameters();
            sp.PageInfo.PageSize = picks.Count * 5;

            string orGroup = string.Empty;
            int i = 0;
            foreach (var p in picks)
            {
                orGroup = $"X,{i}";
                sp.QueryModel.Items.Add(new ConditionItem { Field = nameof(p.SHIPPING_ORDER_ID), Method = QueryMethod.Equal, Value = p.SHIPPING_ORDER_ID, OrGroup = orGroup });
                sp.QueryModel.Items.Add(new ConditionItem { Field = nameof(p.SKU_ID), Method = QueryMethod.Equal, Value = p.SKU_ID, OrGroup = orGroup });
                sp.QueryModel.Items.Add(new ConditionItem { Field = nameof(p.LOC), Method = QueryMethod.Equal, Value = p.LOC, OrGroup = orGroup });
                i += 1;
            }

            var processPicks = _repo.GetByPage<shipping_pick_detail>(sp).ToList();
            // Every matched pick must have PICK_UDF9 equal to "Y"; the first one that doesn't
            // aborts the whole batch with its PICK_ID in the message, before any lock is taken or
            // data changed.
            var processPicksNoErpSync = processPicks.FindAll(x => x.PICK_UDF9 != "Y");
            if (processPicksNoErpSync.Any())
            {
                throw new BusinessException((processPicksNoErpSync.FirstOrDefault().PICK_ID + "未回传ERP，不允许进行拣货发货操作！").R());
            }
            PickToShipped(processPicks);
        }

        /// <summary>
        /// Ships the given picks: order details with an allocated quantity above zero and a status
        /// other than cancelled or closed are loaded, the affected order lines are locked, and the
        /// shipping pick service picks and ships by pick id using that preloaded data.
        /// </summary>
        void PickToShipped(List<shipping_pick_detail> processPicks)
        {
            List<string> orderIds = processPicks.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();

            CacheShippingOrderRelatedData cacheShippingOrderRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
            List<shipping_order_detail> details = new List<shipping_order_detail>();

            int[] invalidStatus = { CommonStatus.Cancelled, CommonStatus.Closed };
            // IsNoTracking is set to false before Fill, so the details are loaded with tracking.
            cacheShippingOrderRelatedData.IsNoTracking = false;
            cacheShippingOrderRelatedData.Fill(orderIds,
                detailFilter: n => n.ALLOCATED_QTY > 0 && !invalidStatus.Contains(n.ORDER_STATUS_SC));

            using QuantumLockManagerProxy op = QuantumLockManagerProxy.GetQuantumLockManager("AutoPick",
                        processPicks.GroupBy(n => n.SHIPPING_ORDER_ID)
                        .Select(g => new OrderDetailAction()
                        {
                            OrderId = g.Key,
                            LineIds = g.Select(n => n.ORDER_LINE_ID.Value).Distinct().ToList()
                        }).ToList());
            // The lock lists, for each order, the distinct ORDER_LINE_ID values of its picks;
            // ORDER_LINE_ID.Value throws if a pick has no line id. The lock is held until op is
            // disposed when the method returns.
            op.SetWhId(CommonMethod.GetWhGid(_unity));
            op.Lock();
            var _svc = _unity.Resolve<ShippingPickService>();

            var pickIds = processPicks.Select(n => n.PICK_ID).ToList();

            _svc.SetRelatedData(cacheShippingOrderRelatedData);
            _svc.PickAndShippingByPickIds(pickIds);
        }

        /// <summary>
        /// id is a comma-separated list of "order|^|line" pairs; each pair becomes its own OR group
        /// matching SHIPPING_ORDER_ID and LINE_ID, and the same conditions select both the order
        /// details and their UDF rows. Each matched UDF row gets, in SOD_UDF3, the owner's total
        /// available quantity of the line's SKU as text, or "0" when there is none.
        /// </summary>
        public void CalcInvs(string id)
        {
            var criteria = new nup();

            var arr = id.Split(",", StringSplitOptions.RemoveEmptyEntries);

            var queryParam = new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryModel();

            foreach (var item in arr)
            {
                // Each pair needs a second part that parses as a decimal; a pair without "|^|" or
                // with a non-numeric line throws.
                var orderInfoArr = item.Split("|^|", StringSplitOptions.RemoveEmptyEntries);
                queryParam.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "SHIPPING_ORDER_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = orderInfoArr[0], OrGroup = $"X,{item}" });
                queryParam.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem { Field = "LINE_ID", Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, Value = Convert.ToDecimal(orderInfoArr[1]), OrGroup = $"X,{item}" });
            }
            var shippingOrderDetail = _repo.GetQueryableByQuery<shipping_order_detail>(p => true).Where(queryParam).ToList();

            // First() below needs at least one matched detail.
            ModelExtensions.CheckExists(shippingOrderDetail, Tips.NotExists, "");

            criteria.skuIds = shippingOrderDetail.Select(p => p.SKU_ID).Distinct().ToList();
            // The owner is taken from the first matched detail only, so stock for every line is
            // looked up under that one owner.
            criteria.ownerId = shippingOrderDetail.First().OWNER_ID;
            //取商品库存信息
            var skuInvsBuild = _repo.GetQueryableByQuery<vinventory_std>(p => p.OWNER_ID == criteria.ownerId && criteria.skuIds.Contains(p.SKU_ID) && p.AVAILABLE_QTY > 0 && p.LOT_ATTR01 != "6.1");
            // Example: stock rows A:5, A:3 and B:2 give {A:8, B:2}; a line for SKU C then gets
            // "0".
            var skuInvs = skuInvsBuild.Select(p => new { p.SKU_ID, p.AVAILABLE_QTY }).ToList().GroupBy(g => g.SKU_ID).ToDictionary(k => k.Key, v => v.Sum(s => s.AVAILABLE_QTY));
            var query = _repo.GetQueryableByQuery<shipping_detail_udf>(p => true);
            var queryData = query.Where(queryParam).ToList();
            foreach (var udfItem in queryData)
            {
                var detail = shippingOrderDetail.FirstOrDefault(p => p.LINE_ID == udfItem.LINE_ID && p.SHIPPING_ORDER_ID == udfItem.SHIPPING_ORDER_ID);
                if (detail != null)
                {
                    if (!skuInvs.ContainsKey(detail.SKU_ID))
                    {
                        udfItem.SOD_UDF3 = "0";
                        continue;
                    }
                    udfItem.SOD_UDF3 = skuInvs[detail.SKU_ID].ToString();
                }
            }
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Marks every receipt or shipping order whose external id equals ExternalId as confirmed,
        /// writing a fixed remark to its UDF row and appending Remark to the existing remark after
        /// a comma. OrderType must be exactly "Receipt" or "Shipping"; any other value changes
        /// nothing but still reaches the commit.
        /// </summary>
        public void OrderConfirm(string OrderType, string ExternalId, string Remark)
        {
            if (OrderType == "Receipt")
            {
                // Receipts match when their external id equals ExternalId.
                // Shipping orders below also need an exact match.
                var receiptIds = _repo.GetByQuery<receipt>(x => x.EXTERNAL_RECEIPT_ID == ExternalId, true).Select(x => x.RECEIPT_ID).ToList();
                var receiptUdf = _repo.GetByQuery<receipt_udf>(x => receiptIds.Contains(x.RECEIPT_ID), true).ToList();
                // The not-found check is on UDF rows, so matching orders that have no UDF row
                // still raise the not-found error.
                if (!receiptUdf.Any())
                {
                    throw new BusinessException("订单不存在".R());
                }
                var remark = "入库单已确认";
                foreach (var item in receiptUdf)
                {
                    item.R_UDF20 = remark;
                    // Example: an existing remark "a" and Remark "b" give "a,b"; an empty or null
                    // existing remark gives "b".
                    item.R_REMARK = string.IsNullOrEmpty(item.R_REMARK) ? Remark : string.Join(",", item.R_REMARK, Remark);
                }
            }
            else if (OrderType == "Shipping")
            {
                var shippingIds = _repo.GetByQuery<shipping_order>(x => x.EXTERNAL_ORDER_ID == ExternalId, true).Select(x => x.SHIPPING_ORDER_ID).ToList();
                var receiptUdf = _repo.GetByQuery<shipping_udf>(x => shippingIds.Contains(x.SHIPPING_ORDER_ID), true).ToList();
                if (!receiptUdf.Any())
                {
                    throw new BusinessException("订单不存在".R());
                }
                var remark = "出库单已确认";
                foreach (var item in receiptUdf)
                {
                    item.SO_UDF15 = remark;
                    item.SO_REMARK = string.IsNullOrEmpty(item.SO_REMARK) ? Remark : string.Join(",", item.SO_REMARK, Remark);
                }
            }
            _unitofWork.Commit(true);
        }

        /// <summary>
        /// Holds the owner and the distinct SKU ids that CalcInvs uses to filter inventory rows.
        /// </summary>
        class nup
        {
            public string ownerId;
            public List<string> skuIds;
        }
    }
}
