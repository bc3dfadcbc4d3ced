/*
 * Posts the shipment of one picked line. It checks the order, the pick record, logistics finance,
 * the shipped date, the shipping rules and, when configured, the load or container status. It then
 * moves the quantity from picked to shipped on both the pick detail and the order line, and writes
 * a shipping history row. Finally it records the inventory transaction, recomputes stock and saves
 * serial details when the SKU needs them. ExecuteShippingInfo resolves its repositories and
 * helpers from the passed work context. FullShippingDetailHistory must run after the history row's
 * SHIPPED_QTY is set, because it multiplies by that quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.Framework;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO;
using SCM.WMS7.Service.Common.Cache;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.Common.Processor.Serial;
using SCM.WMS7.Service.IService;
using SCM.Contract.Common;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundFunction : BaseService
    {
        /// <summary>
        /// item carries the keys and, in PICKED_QTY, the quantity to ship now; the stored pick and
        /// order line are reloaded and updated. Every failed check throws BusinessException, and
        /// all checks run before any database write.
        /// </summary>
        public SyncResult ExecuteShippingInfo(IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, shipping_pick_detail item, string userID, SCM.RoleManage.DTO.WHConfigQueryDTO wh=null,
             ShippingCondition condition = null)
        {
            // A null condition is replaced by a default ShippingCondition, so the date override
            // and rule-skip flag take that type's defaults.
            if (condition == null)
            {
                condition = new ShippingCondition();
            }
            // Only one result is ever added, and index 0 is what the method returns.
            var listResult = new List<SyncResult>();
            var ShippingOrderService = unity.Resolve<CrudRepository<shipping_order>>();
            var ShippingProcessListService = unity.Resolve<CrudRepository<shipping_process_list>>();
            var ShippingOrderDetailService = unity.Resolve<CrudRepository<shipping_order_detail>>();
            var ShippingPickDetailService = unity.Resolve<CrudRepository<shipping_pick_detail>>();
            var ShippingDetailLotService = unity.Resolve<CrudRepository<shipping_detail_lot>>();
            var CommSaveDataService = unity.Resolve<WMSCrudRepository>();
            var InvTransService = unity.Resolve<CrudRepository<inv_trans>>();
            var LotAttributeService = unity.Resolve<CrudRepository<lot_attribute>>();
            var ShippingContainerDetailService  = unity.Resolve<CrudRepository<shipping_container_detail>>();
            var ShippingContainerService = unity.Resolve<CrudRepository<shipping_container>>();
            var LoadOrderDetailService = unity.Resolve<CrudRepository<load_order_detail>>();
            var LoadOrderService = unity.Resolve<CrudRepository<load_order>>();
            var SerialHisService = unity.Resolve<NextNumGenService>();

            var outboundCommonMethod = unity.Resolve<OutboundCommonMethod>();
            var OutboundService = unity.Resolve<OutboundFunction>();
            var InvTransRecord = unity.Resolve<InvTransRecord>();
            var CrudRepository = unity.Resolve<CrudRepositoryBase>();
            var cacheShippingOrderRelatedData = unity.Resolve<CacheShippingOrderRelatedData>();
            decimal tobePickedQty;
            tobePickedQty = default(decimal);
            var user = UserContext.GetLoginUser();
            var dicOrderStatus = CommonMethod.GetSysCodeDictonary("OrderStatus", unity, null);
            CheckIsShipping(item);
            shipping_order so = ShippingOrderService.GetByID(item.SHIPPING_ORDER_ID);
            if (null == so)
            {
                throw new BusinessException(C.R("Outbound_000157"));//订单不存在:REPLACE1
            }

            if (so.IS_CANCEL == "Y")
            {
                throw new BusinessException(C.R("订单已取消,不能发货"));
            }
            // The pick is reloaded by PICK_ID so the stored quantities, not the caller's copy, are
            // the base for the update.
            var PickedEntity = ShippingPickDetailService.GetByID(item.PICK_ID);

            if (null == PickedEntity)
            {
                throw new BusinessException(C.R("Outbound_000214"));
            }

            CheckShippingOrderStatus(unity, PickedEntity.SHIPPING_ORDER_ID,
               SCM.WMS7.DTO.Enum.OrderOptionStep.Shipping);

            // A pick with nothing left in PICKED_QTY (zero, negative or null) cannot be shipped.
            if (CommonMethod.GetDecValue(PickedEntity.PICKED_QTY) <= 0)
            {
                throw new BusinessException(C.R("Outbound_000215"));
            }

            //是否需要做出库的物流财务(这里做出库是因为前面很多验证,都没有起到物流财务的作用,原来SP仓也没有这一步的,现在这个功能加载出库执行的SP里了),没事,不会影响原来的性能,还是在运行这个方法,所以只在运行这个方法的时候起效
            if (!outboundCommonMethod.CheckLogisticsFinance(so.OWNER_ID, so.SHIPPING_ORDER_ID, "20", unity))
            {
                throw new BusinessException(string.Format(C.R("Outbound_000216"), so.OWNER_ID));//此委托人尚未结清物流财务,不能执行出库操作:REPLACE1
            }

            var SoDetail = ShippingOrderDetailService
                .GetByID(item.SHIPPING_ORDER_ID, item.ORDER_LINE_ID);

            // One timestamp serves both as the fallback shipped date and as the "today" in the
            // back-dating check further down.
            var OrderDateTime = System.DateTime.Now;

            #region check SHIPPED_DATE

            // A shipped date is filled only when the pick has none. Owner setting SYS-10022 picks
            // the source: "2" uses the order's request ship date, "3" its request arrival date,
            // any other value the current time. An appointed date in condition then overrides all
            // of these.
            if (PickedEntity.SHIPPED_DATE == null || PickedEntity.SHIPPED_DATE == default(DateTime))
            {
                var _param4 = CacheMethod.GetSetting("SYS-10022", PickedEntity.OWNER_ID, unity);
                if (_param4 != null && !string.IsNullOrEmpty(_param4.VALUE))
                {
                    switch (_param4.VALUE.Trim())
                    {
                        case "2":
                            PickedEntity.SHIPPED_DATE = so.REQUEST_SHIP_DATE;
                            break;
                        case "3":
                            PickedEntity.SHIPPED_DATE = so.REQUEST_ARRIVAL_DATE;
                            break;
                        default:
                            PickedEntity.SHIPPED_DATE = OrderDateTime;
                            break;
                    }
                }

                if (condition.AppointShippingDate != null)
                {
                    PickedEntity.SHIPPED_DATE = condition.AppointShippingDate.Value;
                }
                else if (PickedEntity.SHIPPED_DATE == null || PickedEntity.SHIPPED_DATE == default(DateTime))
                {
                    PickedEntity.SHIPPED_DATE = OrderDateTime;
                }
            }

            #endregion

            // A non-empty message from the rule check is the failure text thrown to the caller.
            if (!condition.IsSkipShippingRule)
            {
                var checkRuleResult = outboundCommonMethod.ShippingRuleCheck(SoDetail, "Shipping", unity, PickedEntity);
                if (!string.IsNullOrEmpty(checkRuleResult))
                {
                    throw new BusinessException(checkRuleResult);
                }
            }

            // Global setting SYS-10068 = "Y" turns on the gate that the pick must be on a loaded
            // load before it ships.
            var settingEntity = CacheMethod.GetSetting("SYS-10068", "", unity);
            if (settingEntity != null && !string.IsNullOrEmpty(settingEntity.VALUE) && settingEntity.VALUE.Trim() == "Y")
            {
                //1.如果是装车订单, 必须判断; 装车状态下才允许出库
                //2.如果不是装车订单, 必须判断; 已装柜状态下才允许出库 

                var loadDetailEntity = LoadOrderDetailService.GetByQuery((q) => q.PICK_ID == item.PICK_ID).FirstOrDefault();
                // For a pick on a load order directly, the load must be in Load or PartShipped
                // status.
                if (loadDetailEntity != null)
                {
                    var loadOrderEntity = LoadOrderService.GetByID(loadDetailEntity.LOAD_ID);

                    if (loadOrderEntity == null || (loadOrderEntity.LOAD_STATUS != LoadOrderStatus.Load.ToString() && loadOrderEntity.LOAD_STATUS != LoadOrderStatus.PartShipped.ToString()))
                    {
                        throw new BusinessException(C.R("Outbound_000217"));
                    }
                }
                else
                {
                    // Otherwise the pick's container is checked: it must belong to a load in Load
                    // status (PartShipped is not accepted here). A pick with no container record,
                    // or whose container row is missing, passes.
                    var shippingContainerDetailEntity = ShippingContainerDetailService.GetByQuery((q) => q.PICK_ID == item.PICK_ID).FirstOrDefault();
                    if (shippingContainerDetailEntity != null)
                    {
                        var shippingContainerEntity = ShippingContainerService.GetByID(shippingContainerDetailEntity.SHIPPING_CONTAINER_ID);
                        if (shippingContainerEntity != null)
                        {
                            if (!string.IsNullOrEmpty(shippingContainerEntity.LOAD_ID))
                            {
                                var loadEntity = LoadOrderService.GetByID(shippingContainerEntity.LOAD_ID);
                                if (loadEntity == null || loadEntity.LOAD_STATUS != LoadOrderStatus.Load.ToString())
                                {
                                    throw new BusinessException(C.R("Outbound_000217"));
                                }
                            }
                            else
                            {
                                throw new BusinessException(C.R("Outbound_000217"));
                            }
                        }
                    }
                }

            }

            // Registers the order with the cache so BuildOrderDTO and BuildOrderDetailDTONew can
            // supply order data to the default-data rule further down.
            cacheShippingOrderRelatedData.Register(so.SHIPPING_ORDER_ID, null);

            #region UPDATE shipping_pick_detail

            // Throws InvalidOperationException if the caller left PICKED_QTY null.
            tobePickedQty = item.PICKED_QTY.Value;
            // Moves the quantity on the pick. Example: picked 10, shipped 0, shipping 4 gives
            // shipped 4 and picked 6.
            PickedEntity.SHIPPED_QTY = CommonMethod.GetDecPlus(PickedEntity.SHIPPED_QTY, item.PICKED_QTY);
            PickedEntity.PICKED_QTY = CommonMethod.GetDecReduce(PickedEntity.PICKED_QTY, item.PICKED_QTY);
            PickedEntity.ORDER_STATUS_SC = outboundCommonMethod.GetShippingPickdetailStatus(item.PICK_ID, unity,
                   PickedEntity);

            #endregion

            #region UPDATE shipping_order_detail

            // The order line keeps quantities in its own unit, so the shipped amount is scaled by
            // the pick's replace ratio. Example: 4 shipped with a ratio of 12 moves 48 on the
            // order line.
            var plusTobePickedQty = tobePickedQty * PickedEntity.GetReplaceRatioQty();

            SoDetail.SHIPPED_QTY = CommonMethod.GetDecPlus(SoDetail.SHIPPED_QTY, plusTobePickedQty);
            SoDetail.PICKED_QTY = CommonMethod.GetDecReduce(SoDetail.PICKED_QTY, plusTobePickedQty);
            SoDetail.ORDER_STATUS_SC = outboundCommonMethod.GetShippingOrderDetailStatus(SoDetail.SHIPPING_ORDER_ID,
                    SoDetail.LINE_ID, unity, SoDetail);

            #endregion

            //更新拣货记录shipped页面        
            PickedEntity.SHIPPED_BY = userID;
            // Owner setting SYS-10027 = "Y" forbids a shipped date before today's date, including
            // an appointed or request date chosen above.
            if (PickedEntity.SHIPPED_DATE != null && PickedEntity.SHIPPED_DATE != default(DateTime))
            {
                var setting = CacheMethod.GetSetting("SYS-10027", PickedEntity.OWNER_ID, unity);
                if (setting != null && !string.IsNullOrEmpty(setting.VALUE) && setting.VALUE == "Y" &&
                    PickedEntity.SHIPPED_DATE < OrderDateTime.Date)
                {
                    throw new BusinessException(C.R("Outbound_000218"));
                }
            }

            CommonMethod.ConvertNULL(PickedEntity, true);
            //更新订单详情
            CommonMethod.ConvertNULL(SoDetail, true);

            
            var cacheService = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
            var warehouseEntity = CommonHelper.GetWarehouseFromSession();

            // The pick update goes through the SQL implementation matching the warehouse database
            // type, and gets the shipped quantity. Any affected-row count other than 1 aborts
            // before the order line and history are written.
            if (unity.Resolve<IOutboundSql>(warehouseEntity.WH_DATABASE_TYPE.ToUpper())
                    .ShippingUpdateShippingPickDetail(PickedEntity, tobePickedQty,
                        PickedEntity.OPERATION_DEVICE_TYPE) != 1)
            {
                throw new BusinessException(C.R("Outbound_000219"));
            }

            ShippingOrderDetailService.Update(SoDetail);


            var LotAttItem = LotAttributeService
                .GetByID(PickedEntity.LOT);
            // The history row starts as a copy of the pick, then lot attribute values are mapped
            // over it.
            var shippingHistory = CommonMethod.MapData(PickedEntity, new shipping_detail_history(), null, "", false,
                    false, true, false);

            shippingHistory.WH_ID = so.WH_ID;
            shippingHistory = CommonMethod.MapData(LotAttItem, shippingHistory, null, "", false, false, true, false);
            // "N" formats the GUID as 32 hex digits with no hyphens.
            shippingHistory.SHIPPING_HISTORY_ID = Guid.NewGuid().ToString("N");
            // Overwrites the pick's cumulative SHIPPED_QTY copied by the mapping with only this
            // shipment's quantity.
            shippingHistory.SHIPPED_QTY = item.PICKED_QTY;
            shippingHistory.ORDER_STATUS_SC = OrderStatus.Shipped;

            CommonMethod.ConvertNULL(shippingHistory, true);
            this.AutoFillModelData<shipping_detail_history>(shippingHistory);

            // Must follow the SHIPPED_QTY assignment, since the totals are per-unit values times
            // that quantity.
            FullShippingDetailHistory(ref shippingHistory, SoDetail);

            #region 出货详情记录默认数据规则

            // Owner-level default-value rules fill history fields only when the owner has a
            // setting. They are given the history row, the cached order and the matching order
            // line.
            var rule = unity.Resolve<DataDefaultRuleShippingDetailHistoryProcessor>();
            rule.Init(shippingHistory.OWNER_ID, null);
            if (rule.HasSetting)
            {
                rule.SetShippingOrderDetailHistoryData(shippingHistory);

                rule.SetShippingOrderData(cacheShippingOrderRelatedData.BuildOrderDTO());
                // ORDER_LINE_ID.Value throws if the history row has no line id.
                rule.SetShippingOrderDetailData(cacheShippingOrderRelatedData.BuildOrderDetailDTONew(shippingHistory.ORDER_LINE_ID.Value));

                rule.SetDataDefault(shippingHistory);
            }

            #endregion

            CommSaveDataService.Insert(shippingHistory);


            //更新库存交易记录,加批次属性
            InvTransRecord.SaveShippingInvTrans(unity, _unitofWork, PickedEntity, LotAttItem,
                         SourceTransType.ShippingAdd, shippingHistory, CommonMethod.GetDecValue(item.PICKED_QTY));

            //计算最终库存
            InvTransRecord.ExecuteSpInventory(_unitofWork, PickedEntity, "shipping_pick_detail", "N", InvOperationType.Shipping,
                      CommonMethod.GetDecValue(item.PICKED_QTY));

            //计算序列号历史数据
            var skuOwnerId = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? item.OWNER_ID : item.SKU_OWNER_ID;

            var skuRule = CrudRepository.GetByID<sku_rule>(skuOwnerId, item.SKU_ID);

            var shippingSerialService = unity.Resolve<ShippingSerialService>();
            // SO_UDF23 = "Y" on the order's udf row marks batch shipping and skips serial history.
            // A missing udf row yields null, so serials are still recorded.
            var isBatchShipping = CrudRepository.GetByID<shipping_udf>(so.SHIPPING_ORDER_ID)?.SO_UDF23;

            // Serial details are saved only for SKUs whose rule has IS_SERIAL = "Y".
            if (skuRule != null && skuRule.IS_SERIAL == "Y" && isBatchShipping != "Y")
            {
                shippingSerialService.SetProcessData(so.SHIPPING_ORDER_ID, so.OWNER_ID, shippingHistory.SKU_ID);
                // When PICK_UDF10 holds a value it is passed as the single serial number;
                // otherwise null is passed.
                shippingSerialService.SaveShippingSerialDetail(shippingHistory, string.IsNullOrWhiteSpace(PickedEntity.PICK_UDF10) ? null : new List<string>() { PickedEntity.PICK_UDF10 });
            }


            listResult.Add(new SyncResult()
            {
                WH_ID = item.WH_ID,
                DATA = shippingHistory,
                DATA_ID = item.SHIPPING_ORDER_ID,
                DATA_LINE_ID = item.ORDER_LINE_ID.ToString(),
                IS_OK = "Y",
                ERROR_MSG = "",
            });

            return listResult[0];
        }

        /// <summary>
        /// Copies per-unit volume, gross weight and net weight from the order line onto the history
        /// row, then derives the totals. Example: VOLUME 0.5 with SHIPPED_QTY 4 gives TOTAL_VOLUME
        /// 2. The ref parameter lets the caller keep using the same row.
        /// </summary>
        public void FullShippingDetailHistory(ref shipping_detail_history shippingHistory, shipping_order_detail shippingDetailmodel)
        {
            #region 出库分配按配置设值
            shippingHistory.VOLUME = shippingDetailmodel.VOLUME;
            shippingHistory.GROSS_WGT = shippingDetailmodel.GROSS_WGT;
            shippingHistory.NET_WGT = shippingDetailmodel.NET_WGT;
           
            shippingHistory.TOTAL_VOLUME = shippingHistory.VOLUME * shippingHistory.SHIPPED_QTY;
            shippingHistory.TOTAL_GROSS_WGT = shippingHistory.GROSS_WGT * shippingHistory.SHIPPED_QTY;
            shippingHistory.TOTAL_NET_WGT = shippingHistory.NET_WGT * shippingHistory.SHIPPED_QTY;


            #endregion 
        }
    }

}
