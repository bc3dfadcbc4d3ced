/*
 * Builds the outbound-order payloads for transport sync from a warehouse's shipping data.
 * GetShippingOrderSyncT finds the matching shipping orders, then loads their detail, UDF, partner,
 * transport, packing, pack and equipment rows in batches keyed by the order ids. Each order is
 * matched against those rows in memory to fill one OrderAndUdfDTO. Its order lines come from one
 * of two paths. For the "wmszfc" tenant, one line holds an item per detail UDF row, sized from
 * case and pallet pack data. Otherwise each packed carton becomes a line, sized afterwards from
 * the SKU master.
 */
using SCM.WMS7.Service.IService;
using Quantum.FrameWorkCore.BaseClass.Service;
using System;
using System.Collections.Generic;
using Quantum.Framework;
using Quantum.Framework.WebApp;
using AutoMapper;
using Autofac;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using SCM.WMS7.Model.Models;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using System.Linq;
using SCM.WMS7.Service.Common;
using SCM.Contract.WMS7;
using SCM.RoleManage.DTO;
using SCM.WMS7.Service.Tools;
using SCM.Contract.ConvertValue;
using SCM.WMS7.DTO.Enum;
using SCM.Contract.Configration;
using SCM.TMS7.DTO;
using SCM.TMS7.DTO.Api;
using SCM.TMS7.DTO.OrderInfo;

namespace SCM.WMS7.Service
{
    public partial class BaseInfoService : BaseService, IBaseInfoService, IInternalBaseInfoService
    {
        /// <summary>
        /// Returns one DTO per order found, in query order, or an empty list when nothing matches.
        /// Every database read goes through the service resolved from the warehouse's container.
        /// Both the condition list and the wh record are changed during the call, since the
        /// conditions are appended to and wh is passed by ref.
        /// </summary>
        public List<OrderAndUdfDTO> GetShippingOrderSyncT(List<ConditionItem> conditions,WHConfigQueryDTO wh)
        {
            // Fallback pack quantity of 1, written into a case pack row whose PACK_QTY is null or
            // zero so the quantity divisions below never divide by zero.
            var par = 1;
            // wh is passed by ref, so whatever record it holds after this call is the one whose
            // address, ids and domain fill the source fields below.
            var unity = UnityTool.GetUnityContainer(ref wh);
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            var service = unity.Resolve<CrudRepositoryBase>();
            // A null filter is treated as no filter. A non-null list is the caller's own list, and
            // the conditions below are appended to it.
            if(conditions==null)
            {
                conditions = new List<ConditionItem>(); 
            }
            // The Shipped status is added only when the caller supplied no ORDER_STATUS_SC
            // condition of its own. A caller-supplied status filter is kept as given.
            if (conditions.All(x=>x.Field!= "ORDER_STATUS_SC"))
            {
                conditions.Add(new ConditionItem() { Field = "ORDER_STATUS_SC", Value = OrderStatus.Shipped });
            }
            // This condition and the next share the OrGroup "IS_EDI_SYNC_T", so they are built as
            // one group on the sync flag. This one uses QueryMethod.But against "Y", and the next
            // has no Value.
            conditions.Add(new ConditionItem() { Field = "IS_EDI_SYNC_T", Value = "Y", Method = QueryMethod.But, OrGroup = "IS_EDI_SYNC_T" });
            conditions.Add(new ConditionItem() { Field = "IS_EDI_SYNC_T" ,OrGroup = "IS_EDI_SYNC_T" }) ;
            // A page size of 99999 with a single call means every matching order up to that count
            // is read in one page.
            var list = service.GetByPage<v_shipping_list>(CommonMethod.BuildSearchParameters(99999, conditions.ToArray())).ToList();
            var resultList = new List<OrderAndUdfDTO>();

            // With no orders, none of the batch queries run and the empty result list is returned.
            if(list.Count>0)
            {
                // All child tables are read once for the whole id set and filtered per order in
                // the loop. This avoids one query per order.
                var shippingOrderIds = list.Select(n => n.SHIPPING_ORDER_ID).ToList();
                var shippingOrderDetails = service.GetByQuery<shipping_order_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
                var shippingDetailUdfs = service.GetByQuery<shipping_detail_udf>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
                var shippingUdfs = service.GetByQuery<shipping_udf>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
                var shippingTradePartners = service.GetByQuery<shipping_trade_partner>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
                var shippingTransports = service.GetByQuery<shipping_transport>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
                // Cartons whose CARTON_STATUS is still New are left out, so only cartons past that
                // status become order lines in the self-billing path.
                var shippingPackingDetails = service.GetByQuery<shipping_packing_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && n.CARTON_STATUS != CartonStatus.New);
                // Pack rows are looked up by the PACK_IDs on the detail lines. They are then split
                // by PACK_LEVEL into the "3" set, read as the case row, and the "4" set, read as
                // the pallet row.
                var packIds = shippingOrderDetails.Select(c => c.PACK_ID).ToList();
                var packDetails = service.GetByQuery<pack_detail>(c => packIds.Contains(c.PACK_ID));
                var caseDetails = packDetails.Where(c => c.PACK_LEVEL == "3");
                var palletDetails = packDetails.Where(c => c.PACK_LEVEL == "4");
                var shippingEquipmentDetails = service.GetByQuery<shipping_equipment_detail>(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID));
                // Code tables for length, volume and weight units. They turn the SKU master's unit
                // codes into display names in the carton path.
                var publicCodes = new PublicSysCodeSetting(PublicSysCodeSetting.LENGTH_UNIT);
                var volumesCodes = new PublicSysCodeSetting(PublicSysCodeSetting.VOLUME_UNIT);
                var grossCodes = new PublicSysCodeSetting(PublicSysCodeSetting.WEIGHT_UNIT);


                // Maps the order's ORDER_TYPE_SC code to its name for ORDER_RELEASE_TYPE_PSC.
                var shippingOrderTypeCodes = new SysCodeSetting(SysCodeSetting.SHIPPING_ORDER_TYPE, unity);
                // The login user's TTID picks the tenant-specific branches below.
                var userInfo = UserContext.GetLoginUser();
                foreach (var order in list)
                {
                    // Only the first UDF, transport and trade-partner row per order is used. The
                    // equipment and carton rows keep all matches.
                    var shippingUdf = shippingUdfs.FirstOrDefault(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                    var shippingTransport = shippingTransports.FirstOrDefault(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                    var shippingTradePartner = shippingTradePartners.FirstOrDefault(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                    var shippingEquipmentList = shippingEquipmentDetails.Where(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);
                    var shippingPackingDetailList = shippingPackingDetails.Where(n => n.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID);

                    // A null REQUEST_ARRIVAL_DATE leaves FORECAST_ARRIVE_DATE and LATE_PICKUP_DATE
                    // null. A null REQUEST_SHIP_DATE instead becomes DateTime.MinValue, formatted
                    // as "0001-01-01 00:00:00". IS_URGENCY compares PRIORITY with "High" ignoring
                    // case.
                    var orderLogistics = new OrderAndUdfDTO
                    {
                        ORDER_ID = order.SHIPPING_ORDER_ID,
                        C_ORDER_NO = order.EXTERNAL_ORDER_ID,
                        WH_ID = wh.WH_ID,
                        RELEASE_FROM_TYPE_PSC = C.R("BaseInfoService_000289"),
                        DOMAIN_NAME = "PUBLIC",
                        FORECAST_ARRIVE_DATE = order.REQUEST_ARRIVAL_DATE?.ToString("yyyy-MM-dd HH:mm:ss"),
                        LATE_DELIVERY_DATE = order.REQUEST_SHIP_DATE.GetValueOrDefault().ToString("yyyy-MM-dd HH:mm:ss"),
                        LATE_PICKUP_DATE = order.REQUEST_ARRIVAL_DATE?.ToString("yyyy-MM-dd HH:mm:ss"),
                        ORDER_RELEASE_TYPE_PSC = shippingOrderTypeCodes.GetDetailName(order.ORDER_TYPE_SC),
                        IS_URGENCY = "High".Equals(order.PRIORITY,StringComparison.OrdinalIgnoreCase) ? C.R("BaseInfoService_000290") : C.R("BaseInfoService_000291"),

                        EXT_WAYBII_NO = order.WAYBILL_NO,
                        OrderLines = new List<OrderLineDTO>(),
                        OrderEquipmentTypes = new List<OrderEquipmentTypeApiDTO>(),
                        OrderAmountLines = new List<OrderAmountEditDTO>(),
                        CREATED_BY = order.CREATED_BY,
                        CREATED_DATE = order.CREATED_DATE?.ToString("yyyy-MM-dd HH:mm:ss"),
                        UPDATED_BY = order.UPDATED_BY,
                        UPDATED_DATE = order.UPDATED_DATE?.ToString("yyyy-MM-dd HH:mm:ss"),
                    };
                    // Without a trade-partner row, all destination fields and PLAN_SP_ID stay
                    // null.
                    if (shippingTradePartner != null)
                    {
                        //收货方信息
                        orderLogistics.CUSTOMER_ID = shippingTradePartner.CUSTOMER_ID;
                        orderLogistics.CUSTOMER_NAME = shippingTradePartner.CUSTOMER_NAME;
                        orderLogistics.DEST_ADDRESS = shippingTradePartner.CUSTOMER_ADDRESS;
                        orderLogistics.DEST_CITY = shippingTradePartner.CUSTOMER_CITY;
                        orderLogistics.DEST_CONTACT_NAME = shippingTradePartner.CUSTOMER_CONTACT;
                        orderLogistics.DEST_CONTACT_PHONE = shippingTradePartner.CUSTOMER_PHONE;
                        orderLogistics.DEST_COUNTRY_CODE_ID = shippingTradePartner.CUSTOMER_COUNTRY;
                        orderLogistics.DEST_COUNTY_ID = shippingTradePartner.CUSTOMER_COUNTY;
                        orderLogistics.DEST_EMAIL = shippingTradePartner.CUSTOMER_EMAIL;
                        orderLogistics.DEST_LOCATION_NAME = shippingTradePartner.CUSTOMER_NAME;
                        orderLogistics.DEST_PROVINCE = shippingTradePartner.CUSTOMER_STATE;
                        orderLogistics.PLAN_SP_ID = shippingTradePartner.CARRIER_ID;
                    }
                    //发货方信息
                    orderLogistics.SRC_ADDRESS = wh.ADDRESS;
                    orderLogistics.SRC_CITY = wh.CITY;
                    orderLogistics.SRC_CONTACT_NAME = wh.CONTACT;
                    orderLogistics.SRC_CONTACT_PHONE = wh.PHONE;
                    orderLogistics.SRC_COUNTRY_CODE_ID = wh.COUNTRY;
                    orderLogistics.SRC_COUNTY_ID = wh.BOROUGH;
                    orderLogistics.SRC_LOCATION_NAME = wh.WH_NAME;
                    orderLogistics.SRC_PROVINCE = wh.PROVINCE;

                    // Order-level UDFs and remark are copied as-is. Later tenant branches may
                    // overwrite UDF1, UDF6 and UDF10.
                    if (shippingUdf != null)
                    {
                        orderLogistics.UDF1 = shippingUdf.SO_UDF1;
                        orderLogistics.UDF2 = shippingUdf.SO_UDF2;
                        orderLogistics.UDF3 = shippingUdf.SO_UDF3;
                        orderLogistics.UDF4 = shippingUdf.SO_UDF4;
                        orderLogistics.UDF5 = shippingUdf.SO_UDF5;
                        orderLogistics.UDF6 = shippingUdf.SO_UDF6;
                        orderLogistics.UDF7 = shippingUdf.SO_UDF7;
                        orderLogistics.UDF8 = shippingUdf.SO_UDF8;
                        orderLogistics.UDF9 = shippingUdf.SO_UDF9;
                        orderLogistics.UDF10 = shippingUdf.SO_UDF10;
                        orderLogistics.ORDER_INFO_REMARK = shippingUdf.SO_REMARK;
                    }

                    // Transport mode, incoterms and payment term come from the transport row when
                    // one exists, otherwise they stay null.
                    if (shippingTransport != null)
                    {
                        orderLogistics.PLAN_TM_GID = shippingTransport.TRANSPORT_MODE_GID;
                        orderLogistics.PLAN_TM_ID = shippingTransport.TRANSPORT_MODE_ID;
                        orderLogistics.INCO_TERM_PSC = shippingTransport.INCO_TERMS_SC;
                        orderLogistics.PAY_METHOD = shippingTransport.PAYMENT_TERM_SC;
                    }

                    // Runs after the UDF copy, so for this tenant OWNER_ID replaces SO_UDF6 in
                    // UDF6.
                    if (userInfo.TTID.ToLower() == "slhk")
                    {
                        orderLogistics.UDF6 = order.OWNER_ID;
                    }

                    #region 装备信息
                    // Each equipment row becomes one equipment entry with its driver, number, type
                    // and phone.
                    if (shippingEquipmentList.Any())
                    {
                        orderLogistics.OrderEquipmentTypes.AddRange(shippingEquipmentList.Select(n => new OrderEquipmentTypeApiDTO()
                        {
                            DRIVER_NAME = n.DRIVER_NAME,
                            EQUIPMENT_ID = n.EQUIPMENT_NO,
                            EQUIPMENT_TYPE_ID = n.EQUIPMENT_TYPE_ID,
                            TEL = n.TEL
                        }));
                    }
                    #endregion

                    // Only one line-building path runs per order. This tenant builds from detail
                    // lines. Other tenants build per carton when packed cartons exist. With
                    // neither, OrderLines stays the empty list set above.
                    if (userInfo.TTID.ToLower() == "wmszfc")
                    {
                        //温度
                        if (!string.IsNullOrEmpty(order.ORDER_GROUP))
                        {
                            // An ORDER_GROUP value other than the four listed leaves
                            // TEMPERATURE_PSC null.
                            switch (order.ORDER_GROUP)
                            {
                                case "1":  //常温
                                    orderLogistics.TEMPERATURE_PSC = "LC";
                                    break;
                                case "3": //恒温
                                    orderLogistics.TEMPERATURE_PSC = "HW";
                                    break;
                                case "4": //冷冻
                                    orderLogistics.TEMPERATURE_PSC = "LD";
                                    break;
                                case "6"://其他
                                    orderLogistics.TEMPERATURE_PSC = "CW";
                                    break;
                            }
                        }

                        // These assignments overwrite DOMAIN_NAME, EXT_WAYBII_NO and
                        // ORDER_RELEASE_TYPE_PSC set in the initializer, and put the warehouse,
                        // owner and SO ids into UDF11, UDF12 and UDF10.
                        orderLogistics.DOMAIN_NAME = wh.DOMAIN_NAME;
                        orderLogistics.UDF11 = wh.WH_ID;
                        orderLogistics.UDF12 = order.OWNER_ID;
                        orderLogistics.SRC_LOCATION_ID = wh.LOCATION_ID;
                        orderLogistics.DEST_LOCATION_ID = "";
                        orderLogistics.EXT_WAYBII_NO = order.EXTERNAL_ORDER_ID2;
                        orderLogistics.UDF10 = order.SO_ID;
                        orderLogistics.ORDER_RELEASE_TYPE_PSC = "去店";

                        orderLogistics.SERVICE_LEVEL_PSC = "正常";//正常 加急

                        //任务时效性

                        if (order.REQUEST_ARRIVAL_DATE != null)
                        {
                            // Pickup is the requested arrival time, and delivery is six hours
                            // later. For example, an arrival at 08:00 gives a delivery time of
                            // 14:00 the same day.
                            orderLogistics.LATE_PICKUP_DATE =order.REQUEST_ARRIVAL_DATE.Value.ToString("yyyy-MM-dd HH:mm:ss");
                            //WMS之前是没有的，这里使用默认时间仅用于上传，实际是没有
                            orderLogistics.LATE_DELIVERY_DATE = order.REQUEST_ARRIVAL_DATE.Value.AddHours(6).ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        else
                        {
                            // Without an arrival date, the window starts at the order's creation
                            // time, or at the current time if that is null too.
                            var pickTime = order.CREATED_DATE != null ? order.CREATED_DATE.Value : DateTime.Now;  //任务发布后6小时内
                            orderLogistics.LATE_PICKUP_DATE =pickTime.ToString("yyyy-MM-dd HH:mm:ss");
                            //WMS之前是没有的，这里使用默认时间仅用于上传，实际是没有
                            orderLogistics.LATE_DELIVERY_DATE = pickTime.AddHours(6).ToString("yyyy-MM-dd HH:mm:ss");
                        }

                        // Replaces the arrival-based forecast with the ship date. A null ship date
                        // gives DateTime.MinValue here as well.
                        orderLogistics.FORECAST_ARRIVE_DATE = order.REQUEST_SHIP_DATE.GetValueOrDefault().ToString("yyyy-MM-dd HH:mm:ss");

                        // UDF1 then carries the same forecast string, replacing any SO_UDF1 copied
                        // earlier.
                        orderLogistics.UDF1 = orderLogistics.FORECAST_ARRIVE_DATE;
                      

                        //单据行
                        var itemDetails = shippingOrderDetails.Where(c => c.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList();
                        // Items are driven by the detail UDF rows, not the detail rows. A detail
                        // line with no UDF row produces no item, while a UDF row with no detail
                        // still produces an item.
                        var itemDetailUdfs = shippingDetailUdfs.Where(c => c.SHIPPING_ORDER_ID == order.SHIPPING_ORDER_ID).ToList();
                        var pc_unit = "件";
                        var volum_unit = "立方米";
                        var gross_unit = "千克";
                        var length_unit = "米";

                        // All items of the order go into this single line, and OrderLines is
                        // replaced so it holds only that line.
                        orderLogistics.OrderLines = new List<OrderLineDTO>();
                        OrderLineDTO orderLine = new OrderLineDTO
                        {
                            PACKAGE_REMARK = pc_unit,
                            OrderLineItems = new List<OrderLineItemDTO>()
                        };

                        foreach (var item in itemDetailUdfs)
                        {
                            // A UDF row is paired with its detail by LINE_ID inside the same
                            // order.
                            var itemDetail = itemDetails.FirstOrDefault(c => c.LINE_ID == item.LINE_ID);
                            var orderLineItem = new OrderLineItemDTO
                            {
                                GUID = CommonMethod.GenerateGUID(),
                                OLI_UDF1 = item.SOD_UDF1,
                                OLI_UDF2 = item.SOD_UDF2,
                                OLI_UDF3 = item.SOD_UDF3,
                                OLI_UDF4 = item.SOD_UDF4,
                                OLI_UDF5 = item.SOD_UDF5,
                                OLI_UDF6 = item.SOD_UDF6,
                                OLI_UDF7 = item.SOD_UDF7,
                                OLI_UDF8 = item.SOD_UDF8,
                            };
                            

                            if (itemDetail != null)
                            {
                                // The case-level pack row for the detail's PACK_ID supplies the
                                // dimensions, volume and tare.
                                var packDetail = caseDetails.FirstOrDefault(c => c.PACK_ID == itemDetail.PACK_ID);
                                orderLineItem.OLI_UDF9 = itemDetail.LPN_ID;
                                orderLineItem.OLI_UDF10 = itemDetail.CASE_ID;
                                orderLineItem.ITEM_ID = itemDetail.SKU_ID;
                                orderLineItem.ITEM_NAME = itemDetail.SKU_NAME;
                                orderLineItem.ORL_COUNT = itemDetail.ORDER_QTY.Value;


                                if (packDetail != null)
                                {
                                    // This writes the fallback into the loaded pack_detail object
                                    // itself, so later reads of that row in this call see 1.
                                    if (packDetail.PACK_QTY==null|| packDetail.PACK_QTY==decimal.Zero)
                                    {
                                        packDetail.PACK_QTY = par;
                                    }
                                    // Pack dimensions are divided by 100 and labelled with the
                                    // length unit. For example, a stored HEIGHT of 250 becomes
                                    // 2.5.
                                    orderLineItem.HEIGHT = packDetail.HEIGHT.GetValueOrDefault() / 100M;
                                    orderLineItem.LENGTH = packDetail.LENGTH.GetValueOrDefault() / 100M;
                                    orderLineItem.WIDTH = packDetail.WIDTH.GetValueOrDefault() / 100M;

                                    orderLineItem.HEIGHT_UOM = length_unit;
                                    orderLineItem.LENGTH_UOM = length_unit;
                                    orderLineItem.WIDTH_UOM = length_unit;

                                    // Volume is the number of packs times the pack volume, divided
                                    // by 1,000,000. For example, ORDER_QTY 24, PACK_QTY 12 and
                                    // VOLUME 60000 give 2 × 60000 / 1000000 = 0.12.
                                    orderLineItem.VOLUME = (itemDetail.ORDER_QTY / packDetail.PACK_QTY * packDetail.VOLUME).Value / 1000000M;
                                    
                                    orderLineItem.VOLUME_UOM = volum_unit;

                                    // Weight is the number of packs times the pack's TARE, with no
                                    // unit scaling. For example, 24 / 12 × 5 gives 10.
                                    orderLineItem.WEIGHT = (itemDetail.ORDER_QTY / packDetail.PACK_QTY * packDetail.TARE).Value ;

                                    orderLineItem.WEIGHT_UOM = gross_unit;

                                    // The line totals add the computed values before the minimums
                                    // below are applied, so a zero item adds 0 to the line while
                                    // the item itself reports 0.1 or 1.
                                    orderLine.WEIGHT += orderLineItem.WEIGHT;
                                    orderLine.VOLUME += orderLineItem.VOLUME;

                                    orderLineItem.VOLUME = orderLineItem.VOLUME > 0 ? orderLineItem.VOLUME : 0.1M;
                                    orderLineItem.WEIGHT = orderLineItem.WEIGHT > 0 ? orderLineItem.WEIGHT : 1;

                                    // The pallet pack row gives TI × HI cases per pallet. For
                                    // example, TI 5 and HI 4 with ORDER_QTY 50 give OLI_UDF1
                                    // "2.50" and OLI_UDF3 "20". A zero product gives "0.00". These
                                    // values replace the SOD_UDF1 to SOD_UDF3 copies.
                                    var palletDetail = palletDetails.FirstOrDefault(c => c.PACK_ID == itemDetail.PACK_ID);
                                    //单层单托箱数
                                    if (palletDetail != null)
                                    {
                                        var ti = palletDetail.PALLET_TI ?? decimal.Zero;
                                        var hi = palletDetail.PALLET_HI ?? decimal.Zero;
                                        orderLineItem.OLI_UDF1 = (ti * hi == decimal.Zero ? decimal.Zero : itemDetail.ORDER_QTY.Value/(ti * hi)).ToString("#0.00");   //层数
                                        orderLineItem.OLI_UDF2 = $"TI:{ti} * HI:{hi} * {palletDetail.PACK_QTY} ";   //单层单托箱数
                                        orderLineItem.OLI_UDF3 = (ti * hi).ToString();   //单层单托箱数
                                        orderLine.NET_WEIGHT += (ti * hi);  //托盘总数
                                    }
                                }
                            }
                            // Every UDF row adds an item, including one without a detail or pack
                            // match, which carries only the UDF fields.
                            orderLine.OrderLineItems.Add(orderLineItem);
                        }
                        orderLine.PACKAGE_COUNT_UOM = pc_unit;
                        // The package count sums ORDER_QTY over all detail rows of the order,
                        // skipping nulls, whether or not they had a UDF row.
                        orderLine.PACKAGE_COUNT = itemDetails.Where(c => c.ORDER_QTY != null).Select(c => c.ORDER_QTY.Value).Sum();
                        orderLine.ORL_COUNT = orderLine.PACKAGE_COUNT;
                        orderLine.WEIGHT_DIS_UOM = gross_unit;
                        orderLine.VOLUME_UOM = volum_unit;
                        orderLogistics.OrderLines.Add(orderLine);
                    }
                    #region 自开单
                    else if (shippingPackingDetailList.Any())
                    {/*作业装箱拆箱会暴露这个问题
                        1.装箱最大箱数可能大于包材表中 一个订单有多个box
                        2.一个箱子内有多个SKU，HOST上不会拆分订单，所以一个箱号可导航多个OrderLineItem
                        3.拣货之后不允许修改箱子
                        4.拆装箱是修改箱子的数量，而不是在箱子中新建子项
                        */


                        //一个单据对应的单据箱号只有一个
                        var spId = shippingPackingDetailList.First().SHIPPING_PACKING_ID;
                        // Packing list rows are read only for the first carton's
                        // SHIPPING_PACKING_ID. A carton filed under a different packing id finds
                        // no contents below.
                        var spList = service.GetByQuery<shipping_packing_detail_list>(n => n.SHIPPING_PACKING_ID == spId).ToList();
                        // Each non-New carton of the order becomes one order line, whose
                        // PACKAGE_REMARK holds its CARTON_NO. The SKU pass below matches contents
                        // to the carton by that value.
                        foreach (var packDetail in shippingPackingDetailList)
                        {
                            //货箱SKU
                            var spDetailList =
                                spList.Where(n => packDetail.CARTON_NO == n.CARTON_NO).ToList();

                            // pack_unit_qty is never changed from 1, so every carton line reports
                            // a PACKAGE_COUNT of 1.
                            string pack_unit_gid = null;
                            decimal pack_unit_qty = 1;
                            List<OrderLineItemDTO> lineItems = null;
                            if (spDetailList.Any())
                            {
                                // Carton contents grouped by SKU decide between one pack-unit item
                                // and one base-unit item per SKU.
                                var spComplexDetail = spDetailList.GroupBy(n => n.SKU_ID);
                                bool isSKUPackCoustant = spComplexDetail.Count() == 1; //一个货箱只有一个SKUT
                                //包装ID和UOM是单一值
                                var spPackUOMDistnct = spComplexDetail.First().Select(n => new { n.PACK_ID, n.UOM_ID }).Distinct();
                                bool isSKUSPackUOMCoustant = spPackUOMDistnct.Count() == 1;//一个货箱SKU相同单位不同包装  目前没有这种场景                                 

                                // A carton with one SKU and one pack/UOM gets its count in pack
                                // units. Example: 24 units packed at 12 per pack gives 2. A zero
                                // or null PACK_QTY counts as 1 unit per pack.
                                if (isSKUPackCoustant && isSKUSPackUOMCoustant)
                                {
                                    // The carton's unit is taken from its first content row. A
                                    // content row with a nonzero PACK_QTY adds PACKING_QTY /
                                    // PACK_QTY to ORL_COUNT, and any other row adds PACKING_QTY.
                                    var skuClass = spDetailList.First();
                                    pack_unit_gid = skuClass.UOM_ID;
                                    lineItems = new List<OrderLineItemDTO>()
                                {
                                    new OrderLineItemDTO()
                                    {
                                        GUID = CommonMethod.GenerateGUID(),
                                        ORDER_GID = order.SHIPPING_ORDER_ID,
                                        ITEM_GID = order.OWNER_ID,
                                        ITEM_NAME = skuClass.SKU_NAME,
                                        ITEM_ID = skuClass.SKU_ID,
                                        ORL_COUNT = spDetailList.Sum(n=>n.PACK_QTY.GetValueOrDefault()==decimal.Zero ? n.PACKING_QTY.GetValueOrDefault() : n.PACKING_QTY.GetValueOrDefault()/n.PACK_QTY.GetValueOrDefault()),
                                        
                                    }
                                };
                                }
                                else
                                {
                                    // For a mixed carton, or one SKU under more than one pack or
                                    // UOM, each SKU's count is its summed PACKING_QTY in base
                                    // units labelled EA. For example, rows of 10 and 14 for one
                                    // SKU give 24.
                                    pack_unit_gid = "EA"; //默认EA，暂无包装单位
                                    lineItems = new List<OrderLineItemDTO>();
                                    foreach (var skuGroup in spComplexDetail)
                                    {
                                        var skuClass = skuGroup.First();
                                        lineItems.Add(new OrderLineItemDTO()
                                        {
                                            GUID = CommonMethod.GenerateGUID(),
                                            ORDER_GID = order.SHIPPING_ORDER_ID,
                                            ITEM_GID = order.OWNER_ID,
                                            ITEM_NAME = skuClass.SKU_NAME,
                                            ITEM_ID = skuClass.SKU_ID,
                                            ORL_COUNT = skuGroup.Sum(n=>n.PACKING_QTY.GetValueOrDefault())
                                        });
                                    }
                                   
                                }

                            }
                            else
                            {
                                // A carton with no content rows still becomes a line, with no
                                // items and an ORL_COUNT of 0.
                                pack_unit_gid = "EA"; //默认EA，暂无包装单位
                                lineItems = new List<OrderLineItemDTO>();
                            }


                            // Carton dimensions, weights and volume come straight from the packing
                            // row with nulls as 0. UNIT_WEIGHT and UNIT_NET_WEIGHT both take
                            // NET_WGT, while WEIGHT takes GROSS_WGT.
                            var orderLine = new OrderLineDTO
                            {
                                PACKAGE_COUNT = pack_unit_qty,
                                PACKAGE_COUNT_UOM = pack_unit_gid,
                                PACKAGE_REMARK = packDetail.CARTON_NO,
                                ORL_COUNT = lineItems.Sum(n=>n.ORL_COUNT),//实物数量总
                                OL_UDF1 = packDetail.SPD_UDF1,
                                OL_UDF2 = packDetail.SPD_UDF2,
                                OL_UDF3 = packDetail.SPD_UDF3,
                                OL_UDF4 = packDetail.SPD_UDF4,
                                OL_UDF5 = packDetail.SPD_UDF5,
                                OL_UDF6 = packDetail.SPD_UDF6,
                                OL_UDF7 = packDetail.SPD_UDF7,
                                OL_UDF8 = packDetail.SPD_UDF8,
                                OL_UDF9 = packDetail.SPD_UDF9,
                                OL_UDF10 = packDetail.SPD_UDF10,
                                OL_HEIGHT = packDetail.HEIGHT.GetValueOrDefault(),
                                OL_LENGTH = packDetail.LENGTH.GetValueOrDefault(),
                                OL_WIDTH = packDetail.WIDTH.GetValueOrDefault(),
                                NET_WEIGHT = packDetail.NET_WGT.GetValueOrDefault(),
                                VOLUME = packDetail.VOLUME.GetValueOrDefault(),
                                WEIGHT = packDetail.GROSS_WGT.GetValueOrDefault(),
                                UNIT_NET_WEIGHT = packDetail.NET_WGT.GetValueOrDefault(),
                                UNIT_WEIGHT = packDetail.NET_WGT.GetValueOrDefault(),
                                UNIT_VOLUME = packDetail.VOLUME.GetValueOrDefault(),
                                OrderLineItems = lineItems
                            };
                            orderLogistics.OrderLines.Add(orderLine);
                        }
                        // SKU master rows are fetched once per order, restricted to the order's
                        // owner and the SKU ids present in its carton items.
                        var allSkus = orderLogistics.OrderLines.SelectMany(n => n.OrderLineItems).Select(n => n.ITEM_ID).Distinct().ToList();
                        if (allSkus.Count > 0)
                        {
                            var skus = service.GetByQuery<sku>(n => n.OWNER_ID==order.OWNER_ID&&allSkus.Contains(n.SKU_ID));
                            foreach (var orderLine in orderLogistics.OrderLines)
                            {
                                foreach (var lineItem in orderLine.OrderLineItems)
                                {
                                    // An item whose SKU is not in the master keeps null dimensions
                                    // and weights.
                                    var skuInfo = skus.FirstOrDefault(n => n.SKU_ID == lineItem.ITEM_ID);
                                    if (skuInfo != null)
                                    {
                                        // These are the SKU's per-unit values, with unit codes
                                        // translated through the public code tables loaded before
                                        // the loop.
                                        lineItem.HEIGHT = skuInfo.HEIGHT.GetValueOrDefault();
                                        lineItem.HEIGHT_UOM = publicCodes.GetDetailName(skuInfo.HEIGHT_UOM);
                                        lineItem.LENGTH = skuInfo.LENGTH.GetValueOrDefault();
                                        lineItem.LENGTH_UOM = publicCodes.GetDetailName(skuInfo.LENGTH_UOM);
                                        lineItem.WIDTH = skuInfo.WIDTH.GetValueOrDefault();
                                        lineItem.WIDTH_UOM = publicCodes.GetDetailName(skuInfo.WIDTH_UOM);
                                        lineItem.VOLUME = skuInfo.VOLUME.GetValueOrDefault();
                                        lineItem.VOLUME_UOM = volumesCodes.GetDetailName(skuInfo.VOLUME_UOM);
                                        lineItem.NET_WEIGHT = skuInfo.NET_WGT.GetValueOrDefault();
                                        lineItem.NET_WEIGHT_UOM = grossCodes.GetDetailName(skuInfo.NET_WGT_UOM);
                                        lineItem.WEIGHT = skuInfo.GROSS_WGT.GetValueOrDefault();
                                        lineItem.WEIGHT_UOM = grossCodes.GetDetailName(skuInfo.GROSS_WGT_UOM);

                                        // Line totals are the unit values times the base-unit
                                        // quantity of this SKU packed in the carton.
                                        var baseQty = spList.Where(n => n.CARTON_NO == orderLine.PACKAGE_REMARK && n.SKU_ID == lineItem.ITEM_ID).Sum(n => n.PACKING_QTY.GetValueOrDefault());
                                        // baseQty sums PACKING_QTY, not ORL_COUNT, so the totals
                                        // stay in base units even when the item's count is in
                                        // packs. For example, a unit volume of 0.002 with 24
                                        // packed gives 0.048.
                                        lineItem.OLI_VOLUME = skuInfo.VOLUME.GetValueOrDefault() * baseQty;
                                        lineItem.OLI_VOLUME_UOM = volumesCodes.GetDetailName(skuInfo.VOLUME_UOM);
                                        lineItem.OLI_NET_WEIGHT = skuInfo.NET_WGT.GetValueOrDefault() * baseQty;
                                        lineItem.OLI_NET_WEIGHT_UOM = grossCodes.GetDetailName(skuInfo.NET_WGT_UOM);
                                        lineItem.OLI_WEIGHT = skuInfo.GROSS_WGT.GetValueOrDefault() * baseQty;
                                        lineItem.OLI_WEIGHT_UOM = grossCodes.GetDetailName(skuInfo.GROSS_WGT_UOM);
                                    }
                                }
                            }
                        }
                    }
                    #endregion
                    // Each order is added even when its line or equipment lists ended up empty.
                    resultList.Add(orderLogistics);
                }
            }
               
     

            // Results follow the order of the shipping list read above.
            return resultList;
        }
    }
}
