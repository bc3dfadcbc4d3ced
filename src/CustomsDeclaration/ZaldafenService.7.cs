using System;
using QuantumDynamicCore.DynamicWebApi.Attributes;
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.WebUI.SeriesNumber;
using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Service;
using Quantum.Framework.WebApp;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using System.Linq;
using System.Linq.Expressions;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Persistence;
using Quantum.FrameWorkCore.CommonModels;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.Log;
using SCM.WMS7.Service.Common.Processor.Serial;
using Quantum.FrameWorkCore.DTO;
using Quantum.FrameWorkCore.WebUI;
using FunctionStatusProxyService;
using QuantumStatusManagerCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.Json;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 波次拣货拣B仓
    /// </summary>
    public partial class ZaldafenService : IZaldafenService, IAppService
    {
        #region PtlnRfPickDetail 拣货
#if CANNOT_COMPILE // never called and in no interface; SetTrackingNoVerification and ScanAndSealingPackingExt are written nowhere in the tree
        public object StockupPick(List<string> shippingOrderIds, string loc, string skuId, bool isPacking,
            bool isSeriesNumberControl, bool isStrictControl, DateTime? produceDate, List<string> seriserNumbers,
            int packQty,
            List<StockPickDetail> stockPickDetails,
            string cartonId,
            string lpnId,
            decimal pickQty,
            bool IsCreatedShippingContainer = true,
            LotAttributeEditDTO lot = null
            )
        {

            //参数校验
            CheckPickQty(pickQty, stockPickDetails);

            CheckShippingOrderIds(shippingOrderIds);

            //必须同货主
            CheckMoreOrder(shippingOrderIds, isPacking);

            //是否序列号
            CheckSerialControl(isSeriesNumberControl, seriserNumbers);

            //过滤捡货数据大于0的
            stockPickDetails = stockPickDetails.Where(o => o.STOCK_PICK_QTY > 0).ToList();

            CheckStockPickDetails(stockPickDetails);

            var orders = _repo.GetQueryableByQuery<shipping_order>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID), false).ToList();

            CheckOrder(orders, shippingOrderIds);

            List<shipping_trade_partner> shippingTradePartners = _repo.GetByQuery<shipping_trade_partner>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID), true, true);

            var ownerId = orders.First().SKU_OWNER_ID;

            //查询出明细 
            int i = 0;
            SearchParameters parameters = new SearchParameters();
            // All matching stock-up lines are loaded in one page of up to 9999 rows, sorted by
            // LINE_ID, so the quantity is split in line order. Any rows past 9999 are not
            // considered.
            parameters.PageInfo.PageSize = 9999;
            parameters.PageInfo.SortField = "LINE_ID ASC";
            // Each order gets its own OrGroup index, so a row matches when its order id and one of
            // that order's selected line ids agree; the SKU, assignment, LPN and location filters
            // apply to all rows.
            foreach (var p in stockPickDetails.GroupBy(n => n.SHIPPING_ORDER_ID))
            {
                var lineids = p.Select(n => n.LINE_ID).ToArray();
                parameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "SHIPPING_ORDER_ID",
                    Method = QueryMethod.Eq,
                    Value = p.Key,
                    OrGroup = string.Format("SHIPPING,{0}", i)
                });
                parameters.QueryModel.Items.Add(new ConditionItem()
                {
                    Field = "LINE_ID",
                    Method = QueryMethod.In,
                    Value = lineids,
                    OrGroup = string.Format("SHIPPING,{0}", i)
                });
                i++;
            }
            parameters.QueryModel.Items.Add(new ConditionItem("SKU_ID", QueryMethod.Eq, skuId));
            if (_hasTaskAssignRule == true) //需要分配
            {
                parameters.QueryModel.Items.Add(new ConditionItem("DESIGNATE_BY", QueryMethod.Eq, LoginUser.UserID));
                parameters.QueryModel.Items.Add(new ConditionItem("IS_DESIGNATE", QueryMethod.Eq, "Y"));
            }

            if (!string.IsNullOrEmpty(lpnId))
            {
                parameters.QueryModel.Items.Add(new ConditionItem("LPN_ID", QueryMethod.Eq, lpnId));
            }

            if (!string.IsNullOrEmpty(loc))
            {
                parameters.QueryModel.Items.Add(new ConditionItem("LOC", QueryMethod.Eq, loc));
            }

            List<shipping_stockup_detail> stockupDetails = _repo.GetByPage<shipping_stockup_detail>(parameters, "", false).ToList();
            if (!stockupDetails.Any())
            {
                throw new BusinessException(C.R("CustomsDeclaration_000303"));
            }
            var skuRule = _repo.Get<sku_rule>(o => o.OWNER_ID == ownerId && o.SKU_ID == skuId);
            SetTrackingNoVerification(skuRule);

            List<ShippingWaveStockupDTO> StockupDetails = new List<ShippingWaveStockupDTO>();

            if (isStrictControl)
            {
                var validationDateList = stockupDetails.Select(o => o.PRODUCE_DATE).Distinct().ToList();
                // Strict control allows only one distinct production date among the matched lines.
                // A single null date still counts as one.
                if (validationDateList.Any() && validationDateList.Count() > 1)
                {
                    throw new BusinessException(C.R("CustomsDeclaration_000304"));
                }

                // BuildStockupDetails takes pickQty by ref and lowers it by what it assigns.
                // Whatever is left over falls through to the check after the split.
                StockupDetails = BuildStockupDetails(stockupDetails, produceDate, lot, ref pickQty);
            }
            else
            {
                // Lines whose lot matches the requested production date exactly are used first.
                // Only if quantity remains is a second pass run over lines on or after that date.
                // With no date given, GetValueOrDefault passes DateTime.MinValue.
                QueryModel queryModel = OrganizeQueryLot(produceDate.GetValueOrDefault(), lot, QueryMethod.Eq);
                var firstStockupDetails = stockupDetails.AsQueryable().Where(queryModel).ToList();
                StockupDetails = BuildStockupDetails(firstStockupDetails, produceDate, lot, ref pickQty);
                if (pickQty > 0)
                {
                    QueryModel queryModel2 = OrganizeQueryLot(produceDate.GetValueOrDefault(), lot, QueryMethod.GtEq);
                    var secondStockupDetails = stockupDetails.AsQueryable().Where(queryModel2).ToList();
                    // The second pass also covers the exact-date lines from the first pass. Each
                    // pass is handled by BuildStockupDetails with the remaining quantity only.
                    StockupDetails.AddRange(BuildStockupDetails(secondStockupDetails, produceDate, lot, ref pickQty));
                }
            }

            // Any quantity that neither pass could place rejects the whole request before anything
            // is written.
            if (pickQty > 0)
            {
                throw new BusinessException("拣货数量不能完全处理");
            }

            //需要根据灌程序状态控制放行
            bool isLockPick = false;
            // This throws if no sku_rule exists for the owner and SKU, since skuRule is used here
            // without a null check.
            if (skuRule.SKU_GROUP4 == "是")
            {
                isLockPick = true;
            }

            var groupStockupDetails = StockupDetails.GroupBy(o => o.SHIPPING_ORDER_ID).ToDictionary(g => g.Key, g => g);
            // 发运容器
            List<Tuple<Model.Models.shipping_container, List<shipping_container_detail>>> shippingContainerDetailTul = null;
            List<object> dto = null;
            List<object> summaryDto = null;
            var customerId = string.Empty;
            if (groupStockupDetails.Any())
            {
                foreach (var item in groupStockupDetails)
                {
                    var list = new List<ShippingWaveStockupDTO>();
                    // Each order is locked under "Pick" with the SKU. The lock is held through the
                    // transaction and released when the using block disposes it.
                    using (QuantumLockManagerProxy QuantumOrderManager = QuantumLockManagerProxy.GetQuantumLockManager("Pick", item.Key, null, QuantumLockManagerProxy.LockCondition.RetryOneTimes, skuId))
                    {
                        QuantumOrderManager.SetWhId(CommonMethod.GetWhGid(_unity));
                        QuantumOrderManager.Lock();

                        // The container-creation lock is keyed on the loadId field as it stands
                        // before SetLoadId runs. It is only taken when packing finds no load for
                        // this order.
                        using (QuantumLockManagerProxy QuantumShippingContainerCreateManager = QuantumLockManagerProxy.GetQuantumLockManager("ShippingContainerCreate", loadId, null, QuantumLockManagerProxy.LockCondition.RetyThreeTimes))
                        {
                            QuantumShippingContainerCreateManager.SetWhId(CommonMethod.GetWhGid(_unity));
                            #region 一单一箱，若装车单存在，直接取出本装车单下的发运容器
                            if (isPacking)
                            {
                                var loadOrderService = _unity.Resolve<ILoadOrderService>();
                                var shippingContainerService = _unity.Resolve<IShippingContainerService>();
                                CacheShippingOrderRelatedData shippingOrderRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
                                shippingOrderRelatedData.Register(item.Key);
                                CheckOrderExist(shippingOrderRelatedData);
                                SetLoadId(loadOrderService, shippingOrderRelatedData, false);
                                if (string.IsNullOrEmpty(loadId))
                                {
                                    QuantumShippingContainerCreateManager.Lock();
                                }
                            }
                            #endregion
                            // 开启事务
                            using (IDbContextTransaction transaction = _unitofWork.DataContext.Database.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                            {
                                try
                                {
                                    list = item.Value.ToList();
                                    var baseService = _unity.Resolve<BaseInfoService>();

                                    var tradePartner = shippingTradePartners.FirstOrDefault(n => n.SHIPPING_ORDER_ID == item.Key);
                                    // Whether a container is created is decided per order,
                                    // overwriting the parameter. customerId is cleared when
                                    // this order has no customer.
                                    if (tradePartner == null || string.IsNullOrEmpty(tradePartner?.CUSTOMER_ID))
                                    {
                                        IsCreatedShippingContainer = false;
                                        customerId = string.Empty;
                                    }
                                    else
                                    {
                                        IsCreatedShippingContainer = true;
                                        customerId = tradePartner.CUSTOMER_ID;
                                    }

                                    baseService.ShippingWaveStockupPick(_repo.GetByID<shipping_order>(item.Key)?.WAVE_ID, customerId, null, list, null, null, item.Key);

                                    // The first stock-up line of the order supplies the order,
                                    // owner and SKU for the serial scan and for packing. The same
                                    // serial list is scanned again for every order.
                                    var stockupDetailData = stockupDetails.FirstOrDefault(o => o.SHIPPING_ORDER_ID == item.Key);
                                    if (isSeriesNumberControl)
                                    {
                                        ShippingSerialService shippingSerialService = _unity.Resolve<ShippingSerialService>();
                                        shippingSerialService.SetProcessData(stockupDetailData.SHIPPING_ORDER_ID, stockupDetailData.OWNER_ID, stockupDetailData.SKU_ID);
                                        shippingSerialService.ScanSerial(seriserNumbers, null, stockupDetailData?.SKU_PROPERTY, true, false);
                                    }

                                    //因为装车单发运后发运容器不能再更新，所以如果此装车单已装车，则需要新建装箱单
                                    if (isPacking && IsCreatedShippingContainer)
                                    {
                                        // shippingContainerDetailTul is replaced on each pass, so
                                        // only the last packed order's containers reach the
                                        // response.
                                        shippingContainerDetailTul = ScanAndSealingPackingExt(customerId, stockupDetailData.SHIPPING_ORDER_ID, stockupDetailData.SKU_ID, cartonId, null, item.Value.Sum(o => o.PICKED_QTY), packQty);
                                    }

                                    //因为会一个订单拆成两个拣货单 所以拣货时设置一下标识  防止出库时超码 ps:校验放行的时候只校验一条记录
                                    if (skuRule.SKU_GROUP4 == "是")
                                    {
                                        // Only pick rows at this location with an empty PICK_UDF1
                                        // are marked, so rows already flagged keep their value.
                                        // The change is saved by the unit-of-work commit below.
                                        _repo.GetQueryableByQuery<shipping_pick_detail>(o => o.SHIPPING_ORDER_ID == item.Key
                                            && o.SKU_ID == skuId && o.LOC == loc && string.IsNullOrEmpty(o.PICK_UDF1)
                                            ).ToList().ForEach(n =>
                                            {
                                                n.PICK_UDF1 = "未灌程序";
                                            });
                                    }
                                    // The unit of work is committed before the database
                                    // transaction, so its changes are written inside the
                                    // transaction.
                                    _unitofWork.Commit();
                                    transaction.Commit();
                                }
                                catch (Exception ex)
                                {
                                    try
                                    {
                                        // Resetting the unit of work drops any pending changes, so
                                        // the rollback leaves nothing half-saved in memory. A
                                        // failure during cleanup is only logged, and the original
                                        // exception is rethrown.
                                        _unitofWork.Reset();
                                        transaction.Rollback();
                                    }
                                    catch (Exception eex)
                                    {
                                        LogEx.LogDebug(eex.Message);
                                    }

                                    throw ex;
                                }
                            }
                        }
                    }
                }

                if (shippingContainerDetailTul != null)
                {
                    var physicalIds = new List<string>();
                    dto = new List<object>();
                    foreach (var item in shippingContainerDetailTul)
                    {
                        foreach (var item2 in item.Item2)
                        {
                            dto.Add(new
                            {
                                item.Item1.SHIPPING_CONTAINER_ID,
                                CONTAINER_FLAG = item.Item1.CONTAINER_FLAG,
                                SKU_ID = item2.SKU_ID,
                                SKU_NAME = item2.SKU_NAME,
                                QTY = item2.SCONTAINER_QTY
                            });
                        }
                        physicalIds.Add(item.Item1.SHIPPING_CONTAINER_ID);
                    }
                    if (physicalIds.Count > 0)
                    {
                        summaryDto = SearchPackingSummaryInfo(physicalIds);
                    }
                }
            }

            // dto and summaryDto stay null when nothing was packed. isLockPick tells the caller
            // the SKU still needs programming before release.
            return new { dto, isLockPick, summaryDto };

        }
#endif
        #endregion
    }
}
