/*
 * Saves a batch of outbound order lines onto one shipping order. Each submitted line is filled
 * from the SKU, pack and rule caches and converted to the EA unit. It is then either added as a
 * new detail with default lot and udf rows, or merged onto its stored line when that line is still
 * new and not stocked up. Failing lines are not thrown to the caller but returned as pairs of the
 * line and its message, while the other lines go on. Before the loop, kit lines may be split into
 * BOM components, and under SYS-10084 any duplicated SKU rejects the whole batch.
 * UpdateShippingOrderDetail drives partial or full replacement of an order's lines through the
 * same method.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.Model.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.JsonEx;
using Quantum.FrameWorkCore.UserSession;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using Quantum.FrameWorkCore;
using System.Linq.Expressions;
using SCM.WMS7.Service.Tools;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using SCM.WMS7.DTO.Import;
using SCM.WMS7.Service._1688.Model;
using Quantum.FrameWorkCore.BaseClass.Service;

namespace SCM.WMS7.Service
{
    public partial class OutboundInfoService
    {
        /// <summary>
        /// 保存订单明细
        /// </summary>
        public List<object> SaveShippingOrderDetail(string operation, List<object> objectList, shipping_order shippingOrdermodel, IWmsWorkContext unity, UnitOfWork<scmwmsContext> _unitofWork, import_setting importsetting = null, List<shipping_order_detail> orderdetails = null, List<shipping_detail_lot> orderdetaillots = null, List<shipping_detail_udf> orderdetailudfs = null, bool isCreateOrder = false, bool IsBatch = false, bool isSetDefaultVal = true, bool isUpdateOrderInfo = true, bool isCheckOrderStockup = true)
        {
            #region 获取需要的仓储对象以及数据初始化
            // Every repository, cache and helper comes from the caller's work context, so they
            // share its scope and data context with the caller's unit of work.
            CrudRepositoryBase commonRepository = unity.Resolve<CrudRepositoryBase>();
            CrudRepository<shipping_order> orderRepository = unity.Resolve<CrudRepository<shipping_order>>();
            CrudRepository<vendor> vendorRepository = unity.Resolve<CrudRepository<vendor>>();
            CrudRepository<carrier> carrierRepository = unity.Resolve<CrudRepository<carrier>>();
            CrudRepository<customer> customerRepository = unity.Resolve<CrudRepository<customer>>();
            CrudRepository<shipping_order_detail> orderDetailRepository = unity.Resolve<CrudRepository<shipping_order_detail>>();
            CrudRepository<v_shipping_detail_list> orderDetailListRepository = unity.Resolve<CrudRepository<v_shipping_detail_list>>();
            CrudRepository<shipping_detail_lot> orderDetailLotRepository = unity.Resolve<CrudRepository<shipping_detail_lot>>();
            CrudRepository<shipping_detail_udf> orderDetailUdfRepository = unity.Resolve<CrudRepository<shipping_detail_udf>>();
            CrudRepository<shipping_process_list> orderProcessListRepository = unity.Resolve<CrudRepository<shipping_process_list>>();
            CommonMethod commonMethod = new CommonMethod();
            CacheOwnerInfo cacheOwnerInfo = unity.Resolve<CacheOwnerInfo>();
            CacheParterData cacheParterData = unity.Resolve<CacheParterData>();
            CacheSysSetting cacheSysSetting = unity.Resolve<CacheSysSetting>();
            ISkuPackService skuPackService = unity.Resolve<ISkuPackService>();
            var unomService = unity.Resolve<IUomService>();
            MessageTool messageTool = unity.Resolve<MessageTool>();
            DataDefaultRuleOutboundDetailProcessor dataDefaultRuleOutboundDetailProcessor = unity.Resolve<DataDefaultRuleOutboundDetailProcessor>();
            IShippingOrderProcessService shippingOrderProcessService = unity.Resolve<IShippingOrderProcessService>();

            // Vendors found during this call, keyed by VENDOR_ID, so lines naming the same vendor
            // look it up only once.
            Dictionary<string, vendor> dicVendors = new Dictionary<string, vendor>();
            // New detail, lot and udf rows are only collected here during the loop and are handed
            // to the data context or the caller's lists after all lines are processed.
            var orderdetailsAdd = new List<shipping_order_detail>();
            var orderdetailLotsAdd = new List<shipping_detail_lot>();
            var orderdetailUdfsAdd = new List<shipping_detail_udf>();

            // The login user is written into the event log of each saved line.
            var loginUser = UserContext.GetLoginUser();
            var userSessionID = UserContext.GetUserSessionID();

            // Running LINE_ID counter for new lines; it starts at the highest stored LINE_ID and
            // is raised once per new line.
            decimal lineId = 0;
            var resultObjectList = new List<object>();
            // With no order passed in, the order id is read from the first submitted line, so
            // objectList must then be non-empty and hold ShippingOrderDetailEditDTO items.
            string shippingOrderid = shippingOrdermodel == null ? (objectList[0] as ShippingOrderDetailEditDTO).SHIPPING_ORDER_ID : shippingOrdermodel.SHIPPING_ORDER_ID;
            if (shippingOrdermodel == null)
            {
                shippingOrdermodel = orderRepository.GetByID(shippingOrderid);
            }

            // SYS-10084 for the order's owner switches on the duplicate-SKU check below when its
            // VALUE is "Y".
            var setting = CacheMethod.GetSetting("SYS-10084", shippingOrdermodel.OWNER_ID, unity);

            #endregion
            if (!isCreateOrder)
            {
                #region 检查订单配货状态
                if (isCheckOrderStockup)
                {
                    try
                    {
                        // The stockup status is checked only when the order is fully stocked up,
                        // that is when TOTAL_STOCKUP_QTY equals TOTAL_ORDER_QTY.
                        if (shippingOrdermodel.TOTAL_STOCKUP_QTY == shippingOrdermodel.TOTAL_ORDER_QTY)
                        {
                            CheckOrderStockupStatus(shippingOrdermodel, unity);
                        }
                    }
                    catch (BusinessException ex)
                    {
                        // A BusinessException from the stockup check fails every submitted line
                        // with the same message, and nothing is saved.
                        for (int i = 0; i < objectList.Count; i++)
                        {
                            resultObjectList.Add(new List<object>() { objectList[i], ex.Message });
                        }
                        return resultObjectList;
                    }
                }
                #endregion
                if (shippingOrdermodel.shipping_order_detail == null || shippingOrdermodel.shipping_order_detail.Count >= 0)
                {
                    // Reads the order's stored lines to find where numbering of new lines must
                    // continue; with none stored, new lines start at 1.
                    var order_detailQu = orderDetailRepository.GetByQuery(x => x.SHIPPING_ORDER_ID == shippingOrderid);
                    if (order_detailQu == null || order_detailQu.Count == 0)
                    {
                        lineId = 0;
                    }
                    else
                    {
                        lineId = order_detailQu.FirstOrDefault(x => x.LINE_ID == order_detailQu.Max(xx => xx.LINE_ID)).LINE_ID;
                    }
                }
            }

            var models = new List<ShippingOrderDetailEditDTO>();
            // When the class's _isConvertValue flag is set, each line passes through
            // ToConvertValue before use; otherwise the submitted DTOs are used as they are.
            if (_isConvertValue)
            {
                models = objectList.Select(s => (s as ShippingOrderDetailEditDTO).ToConvertValue<ShippingOrderDetailEditDTO>()).ToList();
            }
            else
            { models = objectList.Select(s => s as ShippingOrderDetailEditDTO).ToList(); }
            // Runs on the lines as submitted, before kit lines are split into components.
            CheckOrderOrderQty(models);

            #region 校验重复sku
            // BOM splitting comes first, so the duplicate check, the cache loading and the loop
            // all work on component SKUs rather than kit SKUs.
            models = InitBomDetail(models, unity);

            // Distinct SKU ids; fewer ids than lines means some SKU occurs on more than one
            // submitted line.
            var skuids = models.Select(s => s.SKU_ID).Distinct().ToList();

            // Stored lines of the order, loaded once before the loop; they serve the duplicate
            // check and the EXTERNAL_LINE_ID match of each line.
            var model_Details = orderDetailRepository.GetByQuery(q => q.SHIPPING_ORDER_ID == shippingOrderid).ToList();
            if (setting != null && "Y" == setting.VALUE)
            {
                var dellDels = new List<ShippingOrderDetailEditDTO>();
                if (skuids.Count != models.Count)
                {
                    // Counts lines per SKU, for example lines for A, A and B give A=2 and B=1, so
                    // both A lines are reported.
                    var repeatSkus = models.GroupBy(n => n.SKU_ID).ToDictionary(n => n.Key, n => n.Count());
                    foreach (var skuItem in repeatSkus)
                    {
                        if (skuItem.Value > 1)
                        {
                            foreach (var skuEditItem in models.Where(n => n.SKU_ID == skuItem.Key))
                            {
                                resultObjectList.Add(new List<object>() { skuEditItem, string.Format(C.R("OutboundInfoService_000043"), C.R("OutboundInfoService_000044"), skuItem.Key) });
                                dellDels.Add(skuEditItem);
                            }
                        }
                    }
                    if (dellDels.Count > 0)
                    {
                        // The repeated lines are dropped from models, but their messages are
                        // already in the results, which ends the call below.
                        models = models.Except(dellDels).ToList();
                    }
                }
                var condSkuItems = (model_Details.Where(w => skuids.Contains(w.SKU_ID))).ToList();
                if (condSkuItems.Any())
                {
                    foreach (var existSkuItem in condSkuItems)
                    {
                        // A submitted line clashes with a stored line of the same SKU when it has
                        // no LINE_ID (a new line), or has a different LINE_ID; resubmitting the
                        // stored line itself with its own LINE_ID is allowed.
                        foreach (var resultObjItem in models.Where(n => n.SKU_ID == existSkuItem.SKU_ID && (CommonMethod.GetDecValue(n.LINE_ID) == 0 || CommonMethod.GetDecValue(n.LINE_ID) > 0 && n.LINE_ID != existSkuItem.LINE_ID)))
                        {
                            resultObjectList.Add(new List<object>() { resultObjItem, string.Format(C.R("OutboundInfoService_000043"), C.R("OutboundInfoService_000044"), existSkuItem.SKU_ID) });
                        }
                    }
                    if (dellDels.Count > 0)
                    {
                        models = models.Except(dellDels).ToList();
                    }
                }
                // In this mode, any duplicate returns at once, so no line of the batch is saved.
                if (resultObjectList.Count > 0)
                {
                    return resultObjectList;
                }
            }
            // Pack ids named on the lines, registered with the pack service together with the SKUs
            // below.
            var packIds = models.Where(n => !string.IsNullOrEmpty(n.PACK_ID)).Select(s => s.PACK_ID).Distinct().ToList();
            #endregion

            #region 缓存初始化

            var skusArray = skuids.ToArray();

            // The SKUs, their rules and udfs, the packs and the settings SYS-10016 and SYS-10033
            // are registered once for all lines, and the loop then reads them per line.
            cacheOwnerInfo.AddSkus(shippingOrdermodel.SKU_OWNER_ID, skusArray);
            cacheOwnerInfo.AddSkuRules(shippingOrdermodel.SKU_OWNER_ID, skusArray);
            cacheOwnerInfo.AddSkuUdfs(shippingOrdermodel.SKU_OWNER_ID, skusArray);
            skuPackService.Register2(packIds);
            cacheSysSetting.Register(shippingOrdermodel.OWNER_ID, "SYS-10016", "SYS-10033");

            // With the owner's SYS-Sony-10001 switch on, the SkuProperty codes are loaded once;
            // the update branch uses them to limit changes of SKU_PROPERTY.
            var isSonyMaster = CacheSysSetting.IsSettingSwitchOn(unity, "SYS-Sony-10001", shippingOrdermodel.SKU_OWNER_ID, false);
            List<lot_attribute_code> sonyMams = new List<lot_attribute_code>();
            if (isSonyMaster)
            { 
                sonyMams = commonRepository.GetByQuery<lot_attribute_code>(n => n.GROUP_ID == "SkuProperty");
            }
            #endregion

            #region 循环处理出库明细
            // Each line runs in its own try block: an exception adds the line and its message to
            // the results and the loop moves to the next line, while lines already processed stay
            // saved.
            for (int i = 0; i < models.Count; i++)
            {
                ShippingOrderDetailEditDTO item = models[i];

                try
                {
                    //取得货主ID
                    if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                    {
                        item.SKU_OWNER_ID = shippingOrdermodel.SKU_OWNER_ID;
                    }

                    // Every line takes the warehouse of the order, whatever was submitted.
                    item.WH_ID = shippingOrdermodel.WH_ID;

                    if (string.IsNullOrWhiteSpace(item.ORDER_STATUS_SC))
                    {
                        item.ORDER_STATUS_SC = OrderStatus.New.ToString(); //设定订单状态为任务状态
                    }

                    // For a "new" operation ORIGINAL_QTY starts as the submitted ORDER_QTY, still
                    // in the submitted unit; both are converted to EA below.
                    if (operation == "new")
                    {
                        item.ORIGINAL_QTY = item.ORDER_QTY;
                    }

                    if (string.IsNullOrEmpty(item.SKU_OWNER_ID))
                    {
                        item.SKU_OWNER_ID = shippingOrdermodel.SKU_OWNER_ID;
                    }
                    shipping_order_detail shipping_orderdetailmodel = null;
                    // The stored line is looked up only when the order already exists; with an
                    // import setting the match goes through the v_shipping_detail_list view,
                    // otherwise through the key of order id and LINE_ID.
                    if (!isCreateOrder)
                    {
                        QueryModel detailQuery = new QueryModel();
                        detailQuery.Items.Add(new ConditionItem("SHIPPING_ORDER_ID", QueryMethod.Equal, item.SHIPPING_ORDER_ID));
                        if (importsetting != null)
                        {
                            //主表为视图
                            var itemDetailModel = CommonMethod.GetImportSetting<v_shipping_detail_list, ShippingOrderDetailEditDTO>(orderDetailListRepository, importsetting, item, null, detailQuery);
                            if (itemDetailModel != null)
                            {
                                shipping_orderdetailmodel = new shipping_order_detail();
                                WmsAutoMapper.Mapper.Map(itemDetailModel, shipping_orderdetailmodel);
                            }
                        }
                        else
                        {
                            shipping_orderdetailmodel = CommonMethod.GetImportSettingByKeys<shipping_order_detail, ShippingOrderDetailEditDTO>(orderDetailRepository, new object[] { item.SHIPPING_ORDER_ID, item.LINE_ID });
                        }
                    }

                    if (shipping_orderdetailmodel == null)
                    {
                        #region 订单上传时 检验EXTERNAL_LINE_ID是否存在。
                        // With no match by key, a positive EXTERNAL_LINE_ID is matched against the
                        // stored lines loaded before the loop, so an uploaded line updates its
                        // earlier copy rather than adding a second one.
                        if (item.EXTERNAL_LINE_ID > 0)
                        {
                            shipping_orderdetailmodel = model_Details.FirstOrDefault(q => q.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && q.EXTERNAL_LINE_ID == item.EXTERNAL_LINE_ID);
                        }
                        #endregion
                    }

                    #region item初始化
                    //货品明细
                    var sku = cacheOwnerInfo.GetSku(item.SKU_OWNER_ID, item.SKU_ID);
                    // A SKU that is missing from the cache, or whose IS_ACTIVE is "N", fails the
                    // line through the catch below.
                    if (sku != null)
                    {
                        if (sku.IS_ACTIVE == "N")
                        {
                            throw new BusinessException(item.SKU_ID + C.R("VAS_000261"));
                        }
                    }
                    else
                    {
                        throw new BusinessException(item.SKU_ID + C.R("VAS_000260"));
                    }

                    // Owner and SKU id are taken from the cached SKU, so later lookups and the
                    // saved row use its values.
                    item.SKU_OWNER_ID = sku.OWNER_ID;
                    item.SKU_ID = sku.SKU_ID;

                    //供应商
                    vendor vendor = null;
                    // A vendor that cannot be found reports the line and skips it; a found vendor
                    // fills VENDOR_NAME.
                    if (!string.IsNullOrEmpty(item.VENDOR_ID))
                    {
                        if (!dicVendors.ContainsKey(item.VENDOR_ID))
                        {
                            if (vendor == null)
                            {
                                vendor = cacheParterData.GetVendor(item.VENDOR_ID);
                                if (vendor == null)
                                {
                                    resultObjectList.Add(new List<object>() { item, C.R("VENDOR_ID") + ":" + item.VENDOR_ID + C.R("TradePartner_000002") });
                                    continue;
                                }
                                dicVendors.Add(item.VENDOR_ID, vendor);
                            }
                            else
                            {
                                dicVendors.Add(item.VENDOR_ID, vendor);
                            }
                        }
                        else
                        {
                            vendor = dicVendors[item.VENDOR_ID];
                        }
                    }
                    if (vendor != null)
                    {
                        item.VENDOR_NAME = vendor.VENDOR_NAME;
                    }

                    // Empty name and pack fall back to the SKU's own; a line that still has no
                    // pack, whose pack is unknown, or that has no EA level fails.
                    item.SKU_NAME = string.IsNullOrEmpty(item.SKU_NAME) ? sku.SKU_NAME : item.SKU_NAME;
                    item.PACK_ID = string.IsNullOrEmpty(item.PACK_ID) ? sku.PACK_ID : item.PACK_ID;

                    if (string.IsNullOrEmpty(item.PACK_ID))
                    {
                        throw new BusinessException(item.PACK_ID + C.R("VAS_000253"));
                    }

                    skuPackService.Init(item.PACK_ID);

                    if (!skuPackService.HasPack)
                    {
                        throw new BusinessException(item.PACK_ID + C.R("VAS_000253"));
                    }

                    if (skuPackService.EAPack == null)
                    {
                        throw new BusinessException(C.R("OutboundInfoService_000041"));
                    }

                    // The EA level's UOM is the base unit into which ORDER_QTY is converted below.
                    string uomid = skuPackService.EAPack.UOM_ID;

                    //sku_rule_base
                    var rule = cacheOwnerInfo.GetSkuRule(item.SKU_OWNER_ID, item.SKU_ID);

                    // Rotation, preallocate and allocate rules not given on the line come from the
                    // SKU rule.
                    item.ROTATION_RULE_ID = string.IsNullOrEmpty(item.ROTATION_RULE_ID) ? rule.ROTATION_RULE_ID : item.ROTATION_RULE_ID;
                    item.PREALLOCATE_RULE_ID = string.IsNullOrEmpty(item.PREALLOCATE_RULE_ID) ? rule.PREALLOCATE_RULE_ID : item.PREALLOCATE_RULE_ID;
                    item.ALLOCATE_RULE_ID = string.IsNullOrEmpty(item.ALLOCATE_RULE_ID) ? rule.ALLOCATE_RULE_ID : item.ALLOCATE_RULE_ID;
                    item.EA_UOM_ID = uomid;
                    // A line without a UOM is taken to be in EA; a UOM with no level in the pack
                    // fails the line.
                    item.UOM_ID = string.IsNullOrEmpty(item.UOM_ID) ? uomid : item.UOM_ID;

                    var pack_detail = skuPackService.GetPackByUom(item.UOM_ID);
                    if (pack_detail == null)
                    {
                        throw new Exception(C.R("SKU_ID") + ":" + item.SKU_ID + "," + C.R("PACK_ID") + ":" + item.PACK_ID + "," + C.R("UOM_ID") + ":" + item.UOM_ID + "," + C.R("包装维护有误"));
                    }

                    var packqty = pack_detail.PACK_QTY.Value;

                    item.PACK_QTY = packqty;
                    // Converts quantities to EA, for example 3 of a UOM with PACK_QTY 12 gives
                    // ORDER_QTY 36; an ORIGINAL_QTY of 3 also becomes 36, and an ORIGINAL_QTY of 0
                    // takes the converted 36.
                    item.ORDER_QTY = item.ORDER_QTY * packqty;
                    if (item.ORIGINAL_QTY > 0)
                    {
                        item.ORIGINAL_QTY = item.ORIGINAL_QTY * packqty;
                    }
                    else if(item.ORDER_QTY > 0)
                    {
                        item.ORIGINAL_QTY = item.ORDER_QTY;
                    }


                    // Null or zero counts as not given: sizes, weights, volume and price then come
                    // from the SKU, and totals are computed from the per-unit values and the EA
                    // quantity, for example GROSS_WGT 0.5 by 36 gives TOTAL_GROSS_WGT 18.
                    item.LENGTH = item.LENGTH == null || item.LENGTH == 0 ? sku.LENGTH : item.LENGTH;
                    item.WIDTH = item.WIDTH == null || item.WIDTH == 0 ? sku.WIDTH : item.WIDTH;
                    item.HEIGHT = item.HEIGHT == null || item.HEIGHT == 0 ? sku.HEIGHT : item.HEIGHT;
                    item.VOLUME = item.VOLUME == null || item.VOLUME == 0 ? sku.VOLUME : item.VOLUME;
                    item.GROSS_WGT = item.GROSS_WGT == null || item.GROSS_WGT == 0 ? sku.GROSS_WGT : item.GROSS_WGT;
                    item.NET_WGT = item.NET_WGT == null || item.NET_WGT == 0 ? sku.NET_WGT : item.NET_WGT;
                    item.TOTAL_GROSS_WGT = item.TOTAL_GROSS_WGT == null || item.TOTAL_GROSS_WGT == 0 ? item.GROSS_WGT * item.ORDER_QTY : item.TOTAL_GROSS_WGT;
                    item.TOTAL_NET_WGT = item.TOTAL_NET_WGT == null || item.TOTAL_NET_WGT == 0 ? item.NET_WGT * item.ORDER_QTY : item.TOTAL_NET_WGT;
                    item.TOTAL_VOLUME = item.TOTAL_VOLUME == null || item.TOTAL_VOLUME == 0 ? item.VOLUME * item.ORDER_QTY : item.TOTAL_VOLUME;
                    item.UNIT_PRICE = item.UNIT_PRICE == null || item.UNIT_PRICE == 0 ? sku.sku_rule.SALE_PRICE : item.UNIT_PRICE;
                    item.TOTAL_AMOUNT = item.TOTAL_AMOUNT == null || item.TOTAL_AMOUNT == 0 ? item.UNIT_PRICE.GetValueOrDefault() * item.ORDER_QTY : item.TOTAL_AMOUNT;
                    // An empty EXTERNAL_ORDER_ID is taken from the order.
                    item.EXTERNAL_ORDER_ID = string.IsNullOrWhiteSpace(item.EXTERNAL_ORDER_ID) ? shippingOrdermodel.EXTERNAL_ORDER_ID : item.EXTERNAL_ORDER_ID;

                    CommonMethod.ConvertNULL(item);
                    #endregion

                    #region 业务逻辑
                    var isNew = false;
                    //这些明细是新明细
                    shippingOrderProcessService.Init(item.SHIPPING_ORDER_ID);
                    if (shipping_orderdetailmodel == null)
                    {
                        isNew = true;
                        //添加订单的sku流程单明细
                        shippingOrderProcessService.CreateDetail(item);

                        //判断ConfigKey=SYS-10033， 状态无异常状态下（创建/单商品分配中/商品分配中/部分拣货中/拣货中/部分复核/复核/部分发出/发出），可修改订单金额；
                        //有异常状态： 不可修改订单金额（单商品分配中/商品分配中/部分拣货中/拣货中/部分复核/复核/部分发出/发出）。
                        var settingValue = CacheSysSetting.GetSettingValue(unity, "SYS-10033", item.OWNER_ID);
                        // SYS-10033 is a comma-separated list of status codes, of which only
                        // PartAllocated, Allocated, PartPicked, Picked, PartShipped and Shipped
                        // are kept. A new line is allowed when the order is New or in one of the
                        // kept statuses, for example a list naming Picked lets a picked order take
                        // a new line while a shipped order fails. An entry that is not a number
                        // fails the line.
                        if (settingValue != null && !string.IsNullOrEmpty(settingValue.Trim()))
                        {
                            var statusList = settingValue.Trim().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Where(w => new int[] { OrderStatus.PartAllocated, OrderStatus.Allocated, OrderStatus.PartPicked, OrderStatus.Picked, OrderStatus.PartShipped, OrderStatus.Shipped }.Contains(int.Parse(w))).Select(s => int.Parse(s)).ToList();
                            if (!statusList.Contains(shippingOrdermodel.ORDER_STATUS_SC) && shippingOrdermodel.ORDER_STATUS_SC != OrderStatus.New)
                            {
                                throw new BusinessException(shippingOrderid + C.R("OutboundInfoService_000046"));
                            }
                        }
                        else
                        {
                            // Without SYS-10033 a new line may be added only to an order that is
                            // still New.
                            if (shippingOrdermodel.ORDER_STATUS_SC != OrderStatus.New)
                            {
                                throw new BusinessException(shippingOrderid + C.R("OutboundInfoService_000046"));
                            }
                        }

                        // Edit control is checked against the SKU owner, or the order-line owner
                        // when the line has no SKU owner.
                        var actOwner2 = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? item.OWNER_ID : item.SKU_OWNER_ID;
                        CheckEditControl(unity, actOwner2, shippingOrdermodel.ORDER_TYPE_SC, shippingOrdermodel.ORDER_FROM_SC, EnumEditControl.OrderDetailNew, null, null, isCreateOrder);

                        //新增出库明细
                        lineId += 1;
                        item.LINE_ID = item.LINE_ID != 0 ? item.LINE_ID : lineId;

                        if (isSetDefaultVal)
                        {
                            // When default rules exist for the owner, they get the line, the
                            // order, the order's customer and the SKU before SetDataDefault fills
                            // the line.
                            dataDefaultRuleOutboundDetailProcessor.Init(item.OWNER_ID, null);
                            if (dataDefaultRuleOutboundDetailProcessor.HasSetting)
                            {
                                dataDefaultRuleOutboundDetailProcessor.SetShippingOrderDetailData(item);

                                // Order header, trade partner, transport and udf are mapped in
                                // turn into one DTO, so a later map overwrites properties of the
                                // same name.
                                var model1 = new ShippingOrderEditDTO();
                                WmsAutoMapper.Mapper.Map(shippingOrdermodel, model1);
                                WmsAutoMapper.Mapper.Map(shippingOrdermodel.shipping_trade_partner, model1);
                                WmsAutoMapper.Mapper.Map(shippingOrdermodel.shipping_transport, model1);
                                WmsAutoMapper.Mapper.Map(shippingOrdermodel.shipping_udf, model1);

                                dataDefaultRuleOutboundDetailProcessor.SetShippingOrderData(model1);

                                CustomerEditDTO customerItem = null;
                                if (!string.IsNullOrEmpty(model1.CUSTOMER_ID))
                                {
                                    var customerModel = customerRepository.GetByID(model1.CUSTOMER_ID);
                                    if (customerModel != null)
                                    {
                                        customerItem = customerModel.Map<customer, CustomerEditDTO>();
                                    }
                                }
                                dataDefaultRuleOutboundDetailProcessor.SetCustomerData(customerItem);

                                SkuEditDTO skuEditDTO = null;
                                if (sku != null)
                                {
                                    // The SKU DTO gets the SKU, then its rule, udf and alias in
                                    // that order, each overwriting fields of the same name.
                                    skuEditDTO = WmsAutoMapper.Mapper.Map<sku, SkuEditDTO>(sku);
                                    if (rule != null)
                                    {
                                        WmsAutoMapper.Mapper.Map(rule, skuEditDTO);
                                    }

                                    var skuUdfModel = cacheOwnerInfo.GetSkuUdf(item.OWNER_ID, item.SKU_ID);
                                    if (skuUdfModel != null)
                                    {
                                        WmsAutoMapper.Mapper.Map(skuUdfModel, skuEditDTO);
                                    }

                                    //SkuAliasModel 数据
                                    var skuAliasModel = cacheOwnerInfo.GetSkuAlias(sku.OWNER_ID, sku.SKU_ID);
                                    if (skuAliasModel != null)
                                    {
                                        WmsAutoMapper.Mapper.Map(skuAliasModel, skuEditDTO);
                                    }
                                }

                                dataDefaultRuleOutboundDetailProcessor.SetSkuData(skuEditDTO);

                                dataDefaultRuleOutboundDetailProcessor.SetDataDefault(item);
                            }
                        }

                        //校验lot
                        SaveLotAttrConstraint(item, unity);

                        // The new row is only collected; it reaches the database through the data
                        // context or the caller's list after the loop.
                        shipping_orderdetailmodel = new shipping_order_detail();
                        WmsAutoMapper.Mapper.Map(item, shipping_orderdetailmodel);


                        AutoFillModelData(shipping_orderdetailmodel);
                        CommonMethod.ConvertNULL(shipping_orderdetailmodel, true);

                        orderdetailsAdd.Add(shipping_orderdetailmodel);

                        if (isUpdateOrderInfo)
                        {
                            // Order totals are raised with the new row, passed with a null old row
                            // and "insert".
                            UpdateShippingOrderTotalQTY(unity, shippingOrdermodel, null, shipping_orderdetailmodel, "insert", cacheSysSetting);
                        }

                        //默认Lot表
                        var orderDetailLot = new shipping_detail_lot();
                        WmsAutoMapper.Mapper.Map(item, orderDetailLot);
                        //赋值默认Lot表默认值
                        CommonMethod.SetLotAttrDefault2(unity, orderDetailLot, "OT", shipping_orderdetailmodel.SKU_OWNER_ID, shipping_orderdetailmodel.OWNER_ID, shipping_orderdetailmodel.SKU_ID);

                        AutoFillModelData(orderDetailLot);
                        orderdetailLotsAdd.Add(orderDetailLot);

                        //默认UDF表

                        var orderDetailUdf = new shipping_detail_udf();
                        WmsAutoMapper.Mapper.Map(item, orderDetailUdf);
                        AutoFillModelData(orderDetailUdf);
                        orderdetailUdfsAdd.Add(orderDetailUdf);
                    }
                    else
                    {
                        #region 更新订单明细

                        // The stored line is updated only when the SKU property rule, the status
                        // and the stockup status all allow it; otherwise the line is skipped with
                        // or without a message.
                        isNew = false;
                        //明细流程单状态处理
                        shippingOrderProcessService.UpdateDetail(item);

                        //大属性不允许修改
                        if (isSonyMaster && !string.IsNullOrEmpty(shipping_orderdetailmodel.SKU_PROPERTY) && shipping_orderdetailmodel.SKU_PROPERTY != item.SKU_PROPERTY)
                        {
                            //判断是否同一大属性属性代码
                            var srcProperty = sonyMams.FirstOrDefault(n => n.CODE_ID == shipping_orderdetailmodel.SKU_PROPERTY);
                            var targetProperty = sonyMams.FirstOrDefault(n => n.CODE_ID == item.SKU_PROPERTY);
                            // A change of SKU_PROPERTY is allowed only when both codes exist in
                            // the SkuProperty group and share the same non-empty LAC_UDF2;
                            // otherwise the line is reported and skipped.
                            if (srcProperty == null || targetProperty == null || string.IsNullOrEmpty(srcProperty.LAC_UDF2) || string.IsNullOrEmpty(targetProperty.LAC_UDF2) || targetProperty.LAC_UDF2 != srcProperty.LAC_UDF2)
                            {
                                resultObjectList.Add(new List<object>() { item, C.R("不允许跨大属性修改") });
                                continue;
                            }
                        }

                        // A stored line past New is never updated: a submitted status that differs
                        // is reported, but one that matches is skipped without a message.
                        if (shipping_orderdetailmodel.ORDER_STATUS_SC != OrderStatus.New)
                        {
                            if (shipping_orderdetailmodel.ORDER_STATUS_SC != Convert.ToInt32(item.ORDER_STATUS_SC))
                            {
                                resultObjectList.Add(new List<object>() { item, C.R("OutboundInfoService_000047") });
                            }
                            continue;
                        }


                        // A line that has been stocked up in any way is reported and not updated.
                        if (shipping_orderdetailmodel.STOCKUP_STATUS_SC != OrderStockupStatus.New)
                        {
                            resultObjectList.Add(new List<object>() { item, C.R("OutboundInfoService_000047") });
                            continue;
                        }

                        // Stockup status, stockup quantity and LINE_ID keep the stored values, so
                        // the submitted line cannot change them.
                        item.STOCKUP_STATUS_SC = shipping_orderdetailmodel.STOCKUP_STATUS_SC.ToString();

                        //主动缺货数量
                        item.STOCKUP_QTY = shipping_orderdetailmodel.STOCKUP_QTY;
                        item.LINE_ID = shipping_orderdetailmodel.LINE_ID;
                        //旧订单明细的订单状态

                        ShippingOrderDetailEditDTO oldOrderDetail = GenerateShippingOrderDetailEditDTO(unity, shipping_orderdetailmodel.SHIPPING_ORDER_ID, shipping_orderdetailmodel.LINE_ID);

                        #region 取得订单明细编辑状态

                        var actOwner = string.IsNullOrEmpty(item.SKU_OWNER_ID) ? item.OWNER_ID : item.SKU_OWNER_ID;
                        CheckEditControl(unity, actOwner, shippingOrdermodel.ORDER_TYPE_SC, shippingOrdermodel.ORDER_FROM_SC, EnumEditControl.OrderDetailUpdate, oldOrderDetail, item, false);

                        #endregion

                        #region 清空相关配货信息

                        // The allocation, pick, review, ship and related quantity fields of the
                        // edited line are passed to SetDefaultQty with 0 before the line is saved.
                        CommonMethod.SetDefaultQty(item, 0, new string[] { "PREALLOCATED_QTY", "ALLOCATED_QTY", "PICKED_QTY", "REVIEWED_QTY", "SHIPPED_QTY", "CASE_QTY", "REP_QTY", "REP_CONFIRM_QTY", "FB_QTY", "COMPLETE_SET_QTY", "STOCKUP_QTY" });

                        #endregion

                        //校验lot
                        SaveLotAttrConstraint(item, unity);

                        if (isUpdateOrderInfo)
                        {
                            // Totals are updated before the edited values are mapped onto the
                            // stored row, so the old row still holds the old quantities that the
                            // update compares with a mapped copy of the new ones.
                            UpdateShippingOrderTotalQTY(unity, shippingOrdermodel, shipping_orderdetailmodel, WmsAutoMapper.Mapper.Map(item, new shipping_order_detail()), "update");
                        }
                        WmsAutoMapper.Mapper.Map(item, shipping_orderdetailmodel);

                        AutoFillModelData(shipping_orderdetailmodel);

                        orderDetailRepository.Update(shipping_orderdetailmodel);

                        #region update lot

                        // Lot and udf rows are read by order id and LINE_ID; an existing one is
                        // overwritten from the line and a missing one is inserted, unless
                        // DTOValueIsNull reports its SHIPPING_ORDER_ID as empty.
                        var orderDetailLot = orderDetailLotRepository.GetByID(item.SHIPPING_ORDER_ID, item.LINE_ID);
                        if (orderDetailLot == null)
                        {
                            orderDetailLot = new shipping_detail_lot();
                            WmsAutoMapper.Mapper.Map(item, orderDetailLot);
                            //赋值默认Lot表默认值
                            CommonMethod.SetLotAttrDefault(unity, orderDetailLot, "OT", shipping_orderdetailmodel.SKU_OWNER_ID, shipping_orderdetailmodel.OWNER_ID, shipping_orderdetailmodel.SKU_ID);
                            if (!CommonMethod.DTOValueIsNull(orderDetailLot, "SHIPPING_ORDER_ID"))
                            {

                                AutoFillModelData(orderDetailLot);
                                orderDetailLotRepository.Insert(orderDetailLot);
                            }
                        }
                        else
                        {
                            WmsAutoMapper.Mapper.Map(item, orderDetailLot);
                            AutoFillModelData(orderDetailLot);
                            orderDetailLotRepository.Update(orderDetailLot);
                        }
                        #endregion

                        #region update udf

                        var orderDetailUdf = orderDetailUdfRepository.GetByID(item.SHIPPING_ORDER_ID, item.LINE_ID);
                        if (orderDetailUdf == null)
                        {
                            orderDetailUdf = new shipping_detail_udf();
                            WmsAutoMapper.Mapper.Map(item, orderDetailUdf);

                            if (!CommonMethod.DTOValueIsNull(orderDetailUdf, "SHIPPING_ORDER_ID"))
                            {
                                AutoFillModelData(orderDetailUdf);
                                orderDetailUdfRepository.Insert(orderDetailUdf);
                            }
                        }
                        else
                        {
                            WmsAutoMapper.Mapper.Map(item, orderDetailUdf);
                            AutoFillModelData(orderDetailUdf);
                            orderDetailUdfRepository.Update(orderDetailUdf);
                        }

                        #endregion


                        #endregion
                    }

                    //增加记录到日志中
                    if (isNew)
                    {
                        // Each saved line is logged as JSON under the order id, as a creation or
                        // as a change.
                        MessageTool.SaveEventLogToWms("WMS", C.R("出库明细创建"), JsonConvert.JsonSerializer(item, false), loginUser, unity, loginUser.TTID, string.Empty, string.Empty, item.SHIPPING_ORDER_ID);
                    }
                    else
                    {
                        MessageTool.SaveEventLogToWms("WMS", C.R("出库明细修改"), JsonConvert.JsonSerializer(item, false), loginUser, unity, loginUser.TTID, string.Empty, string.Empty, item.SHIPPING_ORDER_ID);
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    resultObjectList.Add(new List<object>() { item, ex.Message });
                }
            }
            #endregion

            if (orderdetailsAdd.Count > 0)
            {
                if (!IsBatch)
                {
                    // Without IsBatch, the new rows go into the unit of work's data context; with
                    // IsBatch, they reach the database only through the lists passed in. Nothing
                    // in this method calls Commit.
                    _unitofWork.DataContext.shipping_order_detail.AddRange(orderdetailsAdd);
                }
                // New rows are also appended to any list the caller passed, so batch callers can
                // add them to the context themselves.
                orderdetails?.AddRange(orderdetailsAdd);
            }

            if (orderdetailLotsAdd.Count > 0)
            {
                if (!IsBatch)
                {
                    _unitofWork.DataContext.shipping_detail_lot.AddRange(orderdetailLotsAdd);
                }
                orderdetaillots?.AddRange(orderdetailLotsAdd);
            }
            if (orderdetailUdfsAdd.Count > 0)
            {
                if (!IsBatch)
                {
                    _unitofWork.DataContext.shipping_detail_udf.AddRange(orderdetailUdfsAdd);
                }
                orderdetailudfs?.AddRange(orderdetailUdfsAdd);
            }

            // The order is written back even when every line failed, which keeps any total changes
            // made by the lines that were saved.
            orderRepository.Update(shippingOrdermodel);

            // An inventory change message goes out for every distinct SKU of the processed lines,
            // with the lines as data.
            CommonMethod.SendInvChangeMessage(models.Select(d => d.SKU_ID).Distinct().ToList(), "OrderSave", models.Select(d => d as object).ToList());

            // Each entry is a List<object> of a line and its message; an empty list means no line
            // was rejected.
            return resultObjectList;
        }

        /// <summary>
        /// 把某些明细根据BOM拆分: with the owner's setting SYS-10180 on, each line whose SKU has a BOM
        /// that may be split (SPLIT_CONTORL contains "20") becomes one line per component, its
        /// quantities times BOM_QTY and BOM_SKU the kit SKU; the other lines come first, unchanged
        /// (as ShippingOrderService.InitBomDetail does for a new order).
        /// </summary>
        private List<ShippingOrderDetailEditDTO> InitBomDetail(List<ShippingOrderDetailEditDTO> models, IWmsWorkContext unity)
        {
            // The setting of the first line's owner (SKU owner, or owner when that is empty)
            // decides for all lines; an empty list or a setting other than "Y" returns the lines
            // unchanged.
            var first = models.FirstOrDefault();
            if (first == null || !"Y".Equals(CacheSysSetting.GetSettingValue(unity, "SYS-10180", string.IsNullOrEmpty(first.SKU_OWNER_ID) ? first.OWNER_ID : first.SKU_OWNER_ID)))
            {
                return models;
            }
            var crud = unity.Resolve<CrudRepositoryBase>();
            var skuIds = models.Select(s => s.SKU_ID).ToList();
            var bomList = crud.GetByQuery<bom>(b => skuIds.Contains(b.SKU_ID) && b.SPLIT_CONTORL.Contains("20"), true, false);
            if (bomList.Count == 0)
            {
                return models;
            }
            var bomIds = bomList.Select(d => d.BOM_ID).ToList();
            var bomDetails = crud.GetByQuery<bom_detail>(b => bomIds.Contains(b.BOM_ID), true, false);
            var bomSkus = bomList.Select(d => d.SKU_ID).ToList();
            // Lines whose SKU has no splittable BOM are kept first in their order; the component
            // lines follow them.
            var result = models.Where(d => !bomSkus.Contains(d.SKU_ID)).ToList();
            foreach (var bomModel in bomList)
            {
                foreach (var line in models.Where(d => d.SKU_ID == bomModel.SKU_ID))
                {
                    foreach (var component in bomDetails.Where(b => b.BOM_ID == bomModel.BOM_ID))
                    {
                        var newLine = line.QtCopy();
                        newLine.SKU_ID = component.COMPONENT_SKU_ID;
                        newLine.SKU_NAME = component.COMPONENT_SKU_NAME;
                        // For example, a kit line of ORDER_QTY 3 with components A (BOM_QTY 2) and
                        // B (BOM_QTY 1) becomes A with 6 and B with 3, each with BOM_SKU set to
                        // the kit.
                        newLine.ORDER_QTY = component.BOM_QTY * newLine.ORDER_QTY;
                        newLine.ORIGINAL_QTY = component.BOM_QTY * newLine.ORIGINAL_QTY;
                        newLine.BOM_SKU = line.SKU_ID;
                        result.Add(newLine);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The stored order line (with its lot and udf rows) as ShippingOrderDetailEditDTO: the old
        /// line that the edit control compares the edited one with.
        /// </summary>
        private ShippingOrderDetailEditDTO GenerateShippingOrderDetailEditDTO(IWmsWorkContext unity, string shippingOrderId, decimal lineId)
        {
            var crud = unity.Resolve<CrudRepositoryBase>();
            // The detail row is read by order id and LINE_ID and mapped to the DTO; its lot and
            // udf rows are then mapped over it, so fields of the same name take their values.
            var dto = WmsAutoMapper.Mapper.Map<shipping_order_detail, ShippingOrderDetailEditDTO>(crud.Get<shipping_order_detail>(d => d.SHIPPING_ORDER_ID == shippingOrderId && d.LINE_ID == lineId, true));
            var lot = crud.Get<shipping_detail_lot>(d => d.SHIPPING_ORDER_ID == shippingOrderId && d.LINE_ID == lineId, true);
            if (lot != null)
            {
                WmsAutoMapper.Mapper.Map(lot, dto);
            }
            var udf = crud.Get<shipping_detail_udf>(d => d.SHIPPING_ORDER_ID == shippingOrderId && d.LINE_ID == lineId, true);
            if (udf != null)
            {
                WmsAutoMapper.Mapper.Map(udf, dto);
            }
            return dto;
        }

        /// <summary>
        /// 修改出库明细: saves the submitted lines of the order through SaveShippingOrderDetail (a
        /// stored line of the same LINE_ID is updated, any other is added); with isFullAmountUpdate
        /// the stored lines are deleted first (DeleteShippingOrderDetail), so the submitted lines
        /// become the order's lines, as UpdateReceiptDetail does for receipts. A rejected line stops
        /// the update with its message.
        /// </summary>
        private void UpdateShippingOrderDetail(shipping_order orderModel, List<ShippingOrderDetailEditDTO> details, IWmsWorkContext unity, bool isFullAmountUpdate)
        {
            if (details == null)
            {
                return;
            }
            var unitOfWork = unity.Resolve<UnitOfWork<scmwmsContext>>();
            if (isFullAmountUpdate)
            {
                // Keys of every stored line as order id and LINE_ID, in the form
                // DeleteShippingOrderDetail takes.
                var keys = unity.Resolve<CrudRepositoryBase>().GetByQuery<shipping_order_detail>(d => d.SHIPPING_ORDER_ID == orderModel.SHIPPING_ORDER_ID)
                    .Select(d => new object[] { d.SHIPPING_ORDER_ID, d.LINE_ID }).ToList();
                var deleteError = DeleteShippingOrderDetail(keys, unity, unitOfWork);
                if (!string.IsNullOrEmpty(deleteError))
                {
                    throw new BusinessException(deleteError);
                }
                // The deletion is committed before the save, which reads the order's stored lines
                // for its LINE_ID numbering and duplicate checks.
                unitOfWork.Commit(true);
            }
            // An empty operation keeps ORIGINAL_QTY as submitted. Only the first reported line is
            // raised, and the second item of its pair is the message.
            var rejected = SaveShippingOrderDetail(string.Empty, details.Cast<object>().ToList(), orderModel, unity, unitOfWork)?.OfType<List<object>>().FirstOrDefault();
            if (rejected != null)
            {
                throw new BusinessException(Convert.ToString(rejected[1]));
            }
        }
    }
}
