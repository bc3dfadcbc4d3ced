using AutoMapper;
using FunctionStatusProxyService;
using Newtonsoft.Json.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.EFEx.PagerHelper;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Util;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.DTO.Report;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Export;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using AllocationProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.AllocationProcessor;
using PickProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.PickProcessor;
using StockupProcessor = SCM.WMS7.Service.Common.Processor.OrderProcessor.StockupProcessor;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class ZaldafenService
    {
        /// <summary>
        /// This returns the open load order linked to a shipping container that already holds one
        /// of the matched orders, or null when there is none.
        /// </summary>
        private LoadOrderQueryDTO GetLoadOrderByOrder(ILoadOrderService loadOrderService, CacheShippingOrderRelatedData shippingReatedData, Boolean isLoadBySysSetting = true)
        {
            var shippingOrderIds = new List<string>();

            // When the system setting is not used, only the current order is matched. Otherwise
            // the orders come from the view, filtered by the fields named in the setting.
            if (!isLoadBySysSetting)
            {
                shippingOrderIds.Add(shippingReatedData.GetOrder().SHIPPING_ORDER_ID);
            }
            else
            {
                shippingOrderIds.AddRange(GetShippingOrderIdByParterAndTransport(new List<string>(), shippingReatedData, GetSysettingDefaultParamter()));
            }
            //按一票一柜优化，优先从集运柜中取集运柜明细有一票的柜子
            var containerIds = _repo.GetQueryableByQuery<shipping_container_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), false)
                .Select(n => n.SHIPPING_CONTAINER_ID).Distinct().ToList();
            if (containerIds.Count > 0)
            {
                // Containers that are part shipped, shipped or closed cannot take more loading, so
                // their load ids are ignored.
                var invalidStatus = new int?[] { ShippingContainerStatus.PartShipped, ShippingContainerStatus.Shipped, CommonStatus.Closed };
                // If several open containers qualify, only the first distinct load id is used.
                var loadID = _repo.GetQueryableByQuery<shipping_container>(n => containerIds.Contains(n.SHIPPING_CONTAINER_ID) && !invalidStatus.Contains(n.STATUS), false)
                    .Select(n => n.LOAD_ID).Distinct().FirstOrDefault();
                if (!String.IsNullOrEmpty(loadID))
                {
                    return loadOrderService.SearchLoadOrder(CommonMethod.BuildSearchParameters(1,
                        new ConditionItem { Field = "LOAD_ID", Value = loadID }),
                        "").FirstOrDefault();
                }
            }
            return null;
        }

        /// <summary>
        /// 获取系统设置配置的默认匹配条件
        /// </summary>
        /// <returns></returns>
        private List<String> GetSysettingDefaultParamter()
        {
            var settingValue = CacheMethod.GetSysSetting("SYS-Solnoren-10010", _unity);
            if (settingValue == null || string.IsNullOrEmpty(settingValue.VALUE))
            {
                return new List<string>();
            }
            // Both the ASCII comma and the full-width comma separate entries; blank entries are
            // dropped. An empty setting gives an empty list, which adds no filters.
            return settingValue.VALUE.Split(new string[] { ",", "，" }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        private List<String> GetShippingOrderIdByParterAndTransport(List<String> ids, CacheShippingOrderRelatedData shippingReatedData, List<String> constraintFidld)
        {
            // With no ids left after blanks are removed, there is no id filter, and the query can
            // return every row that meets the partner and transport filters.
            ids = ids.Where(w => !string.IsNullOrWhiteSpace(w)).ToList();
            var partner = shippingReatedData.GetParter();
            var tranport = shippingReatedData.GetTransport();

            var sql = "SELECT SHIPPING_ORDER_ID FROM  V_SHIPPING_LIST  WHERE  1=1 ";
            if (ids.Any())
            {
                sql = sql + $"AND SHIPPING_ORDER_ID IN ('{string.Join("','", ids.Select(EscapeSqlValue))}') ";
            }
            if (constraintFidld.Contains("CUSTOMER_ID"))
            {
                // Each filter also accepts NULL in the view column, so orders with that field
                // unset still match.
                sql = sql + "AND (CUSTOMER_ID = '" + EscapeSqlValue(partner?.CUSTOMER_ID) + "' OR CUSTOMER_ID IS NULL) ";
            }
            if (constraintFidld.Contains("CARRIER_ID"))
            {
                sql = sql + "AND (CARRIER_ID = '" + EscapeSqlValue(partner?.CARRIER_ID) + "' OR CARRIER_ID IS NULL) ";
            }
            if (constraintFidld.Contains("CUSTOMER_ADDRESS"))
            {
                sql = sql + "AND (CUSTOMER_ADDRESS = '" + EscapeSqlValue(partner?.CUSTOMER_ADDRESS) + "' OR CUSTOMER_ADDRESS IS NULL) ";
            }
            if (constraintFidld.Contains("TRANSPORT_MODE_ID"))
            {
                sql = sql + "AND (TRANSPORT_MODE_ID = '" + EscapeSqlValue(tranport?.TRANSPORT_MODE_ID) + "' OR TRANSPORT_MODE_ID IS NULL) ";
            }
            if (constraintFidld.Contains("CUSTOMER_CONTACT"))
            {
                sql = sql + "AND (CUSTOMER_CONTACT = '" + EscapeSqlValue(partner?.CUSTOMER_CONTACT) + "' OR CUSTOMER_CONTACT IS NULL)  ";
            }
            if (constraintFidld.Contains("CUSTOMER_PHONE"))
            {
                sql = sql + "AND (CUSTOMER_PHONE = '" + EscapeSqlValue(partner?.CUSTOMER_PHONE) + "' OR CUSTOMER_PHONE IS NULL) ";
            }
            return _repo.SqlQuery<string>(sql);
        }

        private static String EscapeSqlValue(String value)
        {
            // Backslashes are doubled before quotes because MySQL treats a backslash as an escape
            // character in string literals. A null value stays null, and the literal then becomes
            // an empty string.
            return value?.Replace("\\", "\\\\").Replace("'", "''");
        }

#if CANNOT_COMPILE // never called and in no interface; SearchStockupDetail and AttachedPacking are written nowhere and StockupProcessor has no SetProcessData/GeneratePickDetail form it calls
        /// <param name="shippingOrderIds">出库关键字（支持托盘码）</param>
        /// <param name="isSkuStrictControl">是否按SKU严格匹配</param>
        /// <param name="stockDetail">目标备货规则</param>
        /// <param name="produceDate">生产日期</param>
        /// <param name="pickedQty">拣货量</param>
        /// <param name="serials">序列号</param>
        /// <param name="lpnNo">目标托盘编号，即是被拣货托盘，也是包装单上的包装托盘</param>
        /// <param name="IsCreatedShippingContainer">是否需要生成包装单，便于边拣边装</param>        
        public string StockupPickByLpn(List<string> shippingOrderIds, bool isSkuStrictControl, ShippingStockupDetailDTO stockDetail, DateTime produceDate, decimal pickedQty, List<string> serials, string lpnNo, string lpnId, bool IsCreatedShippingContainer = true, LotAttributeEditDTO lot = null)
        {
            #region 检查
            if (string.IsNullOrEmpty(lpnNo))
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("目标托盘不能为空"));
            if (pickedQty <= 0)
                throw new BusinessException(Quantum.FrameWorkCore.WebUI.C.R("拣货量必须大于0"));
            #endregion
            var newContainerNum = string.Empty;
            //获取备货
            var stockupDetails = SearchStockupDetail(shippingOrderIds, stockDetail, lpnId);
            CheckHasStockups(string.Join(",", shippingOrderIds), stockupDetails);
            // The id list is rebuilt from the stockup rows found, because the keys passed in may
            // be pallet codes rather than shipping order ids.
            shippingOrderIds = stockupDetails.Select(n => n.SHIPPING_ORDER_ID).Distinct().ToList();
            //检查生产日期，赋值
            var list = _repo.GetByQuery<v_shipping_list>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID), true, false);
            // Every resolved order must exist in the shipping view; the message lists the ids that
            // are not found there.
            if (list.Count != shippingOrderIds.Count)
                throw new BusinessException(string.Format(C.R("订单{0}不存在"), string.Join(",", shippingOrderIds.Except(list.Select(n => n.SHIPPING_ORDER_ID)))));

            var cancelList = list.Where(o => o.IS_CANCEL == "Y").ToList();
            if (cancelList.Any())
            {
                var shippingOrderId = "";
                foreach (var shippingOrder in cancelList)
                {
                    shippingOrderId += shippingOrder.SHIPPING_ORDER_ID + ",";
                };
                throw new BusinessException(String.Format(C.R("出库单{0}含有订单取消申请,不允许确认拣货"), shippingOrderId));
            }

            // Orders picked together must share one owner, because the SKU rule below is read from
            // the first stockup row's owner only.
            if (list.Select(n => n.OWNER_ID).Distinct().ToList().Count > 1)
                throw new BusinessException(C.R($"多单合并拣货必须是相同货主"));

            var customerID = string.Empty;
            //IsCreatedShippingContainer表示目标托盘是否是包装托盘
            if (IsCreatedShippingContainer)
            {
                //检查客户是否空或者不一致,并获取客户id，后面创建容器单时用到
                if (list.Any(n => string.IsNullOrEmpty(n.CUSTOMER_ID)))
                    throw new BusinessException(string.Format(C.R("订单{0}客户信息未维护"),
                        string.Join(",", list.Where(n => string.IsNullOrEmpty(n.CUSTOMER_ID))
                        .Select(n => n.SHIPPING_ORDER_ID).ToList())));
                // The packing container takes one customer, so all selected orders need the same
                // non-empty customer id.
                var shippingOrders = list.Select(n => n.CUSTOMER_ID).Distinct().ToList();
                if (shippingOrders.Count > 1)
                {
                    throw new BusinessException(C.R($"多单合并拣货时，要求勾选的出库订单中客户需一致"));
                }

                customerID = shippingOrders.First();
            }

            // The available quantity is what is stocked up and not yet picked, summed over all
            // matched rows. For example, stockups of 10 and 5 with 3 already picked allow 12.
            var totalStockQty = stockupDetails.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY);
            if (pickedQty > totalStockQty)
                throw new BusinessException(string.Format(C.R("拣货量[{0}]大于备货量[{1}]"), pickedQty,
                    stockupDetails.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY)));
       
            if (produceDate != stockDetail.PRODUCE_DATE && isSkuStrictControl)
                throw new BusinessException(string.Format(C.R("货品备货规则使用了严格管控,生产日期[{0}]必须和备货的生产日期[{1}]一致"),
                    produceDate.ToDate(), stockDetail.PRODUCE_DATE.GetValueOrDefault().ToDate()));
           
            var stockups = new List<ShippingWaveStockupDTO>();
            var waitingPickQty = pickedQty;
            /*
             * 拣货时，如果选择了生产日期，则优先按该天拣货，若拣货量不够则按生产日期排序拣货.若未选择日期，则直接按生产日期排序
             */
            var queryMoldel = OrganizeQueryLot(produceDate, lot);

            // The first pass keeps only stockup rows whose production date and lot attributes
            // equal the requested ones, so the chosen day is picked before any other.
            var outStockup = stockupDetails.AsQueryable().Where(queryMoldel).ToList();
          
            waitingPickQty = GenerateStockupPickDetails(produceDate, lpnId, lpnNo, outStockup, stockups, waitingPickQty, lot);
            // Under strict SKU control no fallback to other dates or lots is allowed, so any
            // quantity left over after the exact match fails the whole pick.
            if (waitingPickQty > 0 && isSkuStrictControl)
            {
                throw new BusinessException(string.Format(C.R("拣货量[{0}]大于生产日期[{2}]的备货量[{1}]"),
                   pickedQty, stockupDetails.Sum(n => n.STOCKUP_QTY - n.PICKED_QTY), produceDate.ToDate()));
            }
            //剩下的拣货量，需再拣一次
            if (waitingPickQty > 0)
            {
                // The second pass takes every stockup row the first pass did not match and covers
                // the rest of the stockup for any quantity the first pass left unpicked.
                var queryMoldelExcept = outStockup;

                outStockup = stockupDetails.Except(queryMoldelExcept).ToList();
                // Rows sharing the stockup rule's production date are moved to the front, so they
                // are used before rows with other dates in the fallback pass.
                var equalProduceDate = outStockup.Where(o => o.PRODUCE_DATE == stockDetail.PRODUCE_DATE).ToArray();
                if (equalProduceDate.Length > 0) //优先拣当前生产日期
                {
                    outStockup.RemoveAll(equalProduceDate);
                    outStockup.InsertRange(0, equalProduceDate);
                }
                waitingPickQty = GenerateStockupPickDetails(produceDate, lpnId, lpnNo, outStockup, stockups, waitingPickQty, lot);
            }

            var cacheOwner = _unity.Resolve<CacheOwnerInfo>();
            var firstStockup = stockupDetails.First();
            var ownerId = firstStockup.OWNER_ID;
            var skuProducerType = cacheOwner.GetSkuRule(ownerId, firstStockup.SKU_ID);
            // When the owner's SKU rule has SKU_GROUP4 set to "是", the pick writes a UDF1 value
            // onto its records through PickUdfSetting.
            var isShippedToBorrow = skuProducerType?.SKU_GROUP4 == "是";

            foreach (var signingOrderId in shippingOrderIds)
            {
                // A NoWait lock on each order keeps a second pick of the same order from running
                // at once.
                using (var locker = FunctionStatusProxyService.QuantumLockManagerProxy
                    .GetQuantumLockManager("Pick", signingOrderId, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.NoWait))
                {
                    locker.SetWhId(CommonMethod.GetWhGid(_unity));
                    locker.Lock();
                    // A second lock on the target pallet number serialises container creation for
                    // that pallet. It retries once, so two orders packing onto one pallet wait
                    // briefly instead of colliding.
                    using (var rockAccountAutoconfirmInbound = FunctionStatusProxyService.QuantumLockManagerProxy
                        .GetQuantumLockManager("ShippingContainerCreate", lpnNo, null, FunctionStatusProxyService.QuantumLockManagerProxy.LockCondition.RetryOneTimes))
                    {
                        rockAccountAutoconfirmInbound.SetWhId(CommonMethod.GetWhGid(_unity));
                        rockAccountAutoconfirmInbound.Lock();

                        var shippingRelatedData = _unity.Resolve<CacheShippingOrderRelatedData>();
                        shippingRelatedData.Register(signingOrderId, null);

                        var stockupProcessor = _unity.Resolve<StockupProcessor>();
                        var allocationProcessor = _unity.Resolve<AllocationProcessor>();
                        var pickProcessor = _unity.Resolve<PickProcessor>();

                        allocationProcessor.SetRelatedData(shippingRelatedData);
                        allocationProcessor.SkipStep = OrderOptionStep.Pick;
                        allocationProcessor.IsUsedNewUpdateOrder = true;
                        pickProcessor.SetRelatedData(shippingRelatedData);
                        pickProcessor.SetOptions(new ShippingOrderOptions { IsNotReloadDetail = true, PickUdfSetting = isShippedToBorrow ? new UDFSettingDTO() { UDF1 = "未灌程序" } : null });
                        pickProcessor.SkipStep = OrderOptionStep.Pick;
                        pickProcessor.SetIsProcessIgnoreStatus(true);
                        pickProcessor.IsUsedNewUpdateOrder = true;
                        // Pick details are built per order line, because the stockup processor is
                        // set up with one order id and one line id at a time.
                        var orderLineGroups = stockups.Where(n => n.SHIPPING_ORDER_ID == signingOrderId).GroupBy(n => n.ORDER_LINE_ID);

                        //按行拣货
                        var totalPickDetails = new List<ShippingPickDetailQueryDTO>();
                        foreach (var detailLineGroup in orderLineGroups)
                        {
                            var orderLineId = detailLineGroup.Key;
                            stockupProcessor.SetProcessData(signingOrderId, orderLineId, true, true);
                            totalPickDetails.AddRange(stockupProcessor.GeneratePickDetail(detailLineGroup.ToList(),
                                true, true));
                        }

                        #region 分配、拣货  
                        // Allocation, picking and packing for one order share one transaction and
                        // commit or roll back together. Each order in the loop gets its own
                        // transaction, so orders already committed stay committed if a later order
                        // fails.
                        var trans = _unitofWork.DataContext.Database.BeginTransaction();
                        try
                        {
                            allocationProcessor.SetProcessData(totalPickDetails); //按行进行分配
                            allocationProcessor.Exceute(signingOrderId);
                            pickProcessor.SetStockups(stockups);
                            pickProcessor.SetProcessData(allocationProcessor.PickDetails);
                            pickProcessor.Exceute(signingOrderId);
                            if (IsCreatedShippingContainer)
                                newContainerNum = AttachedPacking(customerID, lpnNo, signingOrderId, pickProcessor.PickDetails);
                            // The unit of work is saved first and the database transaction is
                            // committed after it, so both sets of changes land in the same
                            // transaction.
                            _unitofWork.Commit(true);
                            trans.Commit();
                        }
                        catch (Exception e)
                        {
                            // A failure during rollback is only logged, so the original exception
                            // is still the one rethrown.
                            try
                            {
                                trans.Rollback();
                            }
                            catch (Exception ex)
                            {
                                LogEx.LogDebug(ex.Message);
                            }

                            LogExExt.LogError(e);
                            throw;
                        }
                        finally
                        {
                            if (trans != null)
                            {
                                trans.Dispose();
                            }
                        }
                        #endregion
                    }
                }
            }
            // Only the container number from the last order processed is returned; it stays empty
            // when IsCreatedShippingContainer is false.
            return newContainerNum;
        }
#endif

        /// <summary>
        /// 组织查询条件 支持是否查询为批属性未匹配的记录
        /// </summary>
        /// <param name="produceDate"></param>
        /// <param name="lot"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        private QueryModel OrganizeQueryLot(DateTime produceDate, LotAttributeEditDTO lot, QueryMethod method = QueryMethod.Equal)
        {
            QueryModel model = new QueryModel();
            // Lot attribute conditions are added only when a lot is given. The production date
            // condition is always added with the same comparison method.
            if (lot != null)
            {
                model = this.BuildConditionItems(lot, _trackingNoVerification, false, method);
            }
            model.Items.Add(new ConditionItem
            {
                Field = "PRODUCE_DATE",
                Method = method,
                Value = produceDate
            });
            return model;
        }

        private String CreateShippingContainer(String pickMode, CacheShippingOrderRelatedData relatedData, IShippingContainerService shippingContainerService,
            ShippingContainerEditDTO containerInfo)
        {
            var partner = relatedData.GetParter();
            var entity = new ShippingContainerEditDTO
            {
                CUSTOMER_ID = partner?.CUSTOMER_ID,
                CUSTOMER_NAME = partner?.CUSTOMER_NAME,
                CONTAINER_CREATION_MODE = ShippingContainerCreateMode.RFPick,
                PICK_MODE = pickMode
            };

            // Fields from containerInfo are applied after the defaults, so they may override the
            // customer, creation mode and pick mode.
            entity.Extend(containerInfo);

            return shippingContainerService.Create(entity, false, true, null);
        }
    }
}
