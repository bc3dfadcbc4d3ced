/*
 * Creates one outbound shipping order from an edit DTO and allocates warehouse stock to it in a
 * single pass. It first checks that the owner has a process set up for the order type. It then
 * fills each detail line with defaults from the cached SKU, pack and rule data, converts line
 * quantities to base units, and maps the header and lines onto records for storage. Next it reads
 * available inventory once for all lines and shares it out greedily, building pick records and
 * guarded UPDATE statements. Writes run in one read-committed transaction, and the outcome comes
 * back as one SyncResult; validation errors raised before the transaction are thrown to the caller
 * instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.EntityFrameworkCore.Storage;
using Quantum.Framework;
using Quantum.Framework.BaseClass.Service;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.EFEx.DynamicSearch.Model;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Web;
using Quantum.FrameWorkCore.WebUI;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Model.ViewModels;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.IService;
using SCM.WMS7.Service.Outbound;
using WmsAutoMapper;
using static Microsoft.EntityFrameworkCore.RelationalDatabaseFacadeExtensions;
using static Quantum.FrameWorkCore.Reflection.ReflectionTool;
using static Quantum.FrameWorkCore.WebUI.C;
using static Quantum.FrameWorkCore.Log.LogEx;
using static SCM.WMS7.Service.Common.CommonMethod;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class EvtatroService : BaseService, IEvtatroService
    {

        /// <summary>
        /// 直接调用该方法（日志由调用方记录)
        /// </summary>
        /// <param name="shippingorderEditDTO"></param>
        /// <returns></returns>
        public List<SyncResult> SaveShippingOrder(ShippingOrderEditDTO shippingorderEditDTO)
        {
            // These are resolved per call. The duplicate check below reads through the instance
            // field this.repo, while the inventory query, the UPDATEs and the inserts all use this
            // local repo.
            var crrentWH = unity.Resolve<WHConfigQueryDTO>();
            var repo = unity.Resolve<CrudRepositoryBase>();
            var ownerInfoService = unity.Resolve<CacheOwnerInfo>();
            var skuPackService = unity.Resolve<ISkuPackService>();
            var commonBaseService = unity.Resolve<BaseService>();
            List<SyncResult> syncResults = new List<SyncResult>();
            var commonMethod = unity.Resolve<OutboundCommonMethod>();
            var itr = unity.Resolve<InvTransRecord>();

            // A null or empty list of owner settings stops the method before anything is generated
            // or written.
            var shippingOrderProcesses = ownerInfoService.GetOwnerOpSettings(shippingorderEditDTO.OWNER_ID);

            if (shippingOrderProcesses == null || !shippingOrderProcesses.Any())
            {
                throw new BusinessException("货主没有维护出库流程");
            }
            // Takes the first setting whose ORDER_TYPE_SC matches the order. That setting later
            // drives the process records built by GenerateShippingProcessList and
            // GenerateShippingProcess.
            var shippingOrderProcess = shippingOrderProcesses.FirstOrDefault(n => n.ORDER_TYPE_SC == shippingorderEditDTO.ORDER_TYPE_SC);
            if (shippingOrderProcess == null)
            {
                throw new BusinessException($@"货主流程：{shippingorderEditDTO.OWNER_ID},订单类型：{shippingorderEditDTO.ORDER_TYPE_SC}，流程未维护");
            }

            // A blank source is defaulted so the stored order always has an ORDER_FROM_SC value.
            if (string.IsNullOrEmpty(shippingorderEditDTO.ORDER_FROM_SC))
            {
                shippingorderEditDTO.ORDER_FROM_SC = "FromEdi";
            }

            // The header starts as Allocated and this status is copied to every line. It is
            // lowered to PartAllocated only if total allocation ends below total ordered.
            // SKU_OWNER_ID is forced to OWNER_ID, so all later SKU lookups key on the order's
            // owner.
            shippingorderEditDTO.ORDER_STATUS_SC = OrderStatus.Allocated.ToString();
            shippingorderEditDTO.SKU_OWNER_ID = shippingorderEditDTO.OWNER_ID;

            var ownerInfo = ownerInfoService.GetOwner(shippingorderEditDTO.OWNER_ID);
            // A missing ID is built from the owner's ASN_ALPHA_PREFIX plus the next SHIPPING_ORDER
            // number for the current warehouse. For example, prefix "AB" and sequence "000123"
            // give "AB000123". If the owner is not found in the cache, the prefix is empty.
            if (string.IsNullOrEmpty(shippingorderEditDTO.SHIPPING_ORDER_ID))
            {
                shippingorderEditDTO.SHIPPING_ORDER_ID = $@"{(ownerInfo != null ? ownerInfo.ASN_ALPHA_PREFIX : string.Empty)}{NextNumGenService.GetInstance().GenNextNumStr("SHIPPING_ORDER", crrentWH)}";
            }
            // An existing order with the same ID aborts the call. This applies to caller-supplied
            // IDs as well as generated ones.
            var shippingOrder = this.repo.GetByID<shipping_order>(shippingorderEditDTO.SHIPPING_ORDER_ID);
            if (shippingOrder != null)
            {
                throw new BusinessException(string.Format("订单：{0}，已存在，不能再次创建", shippingOrder.SHIPPING_ORDER_ID));
            }
            var shippingOrderDetailList = shippingorderEditDTO.ShippingOrderDetailList;

            // The distinct SKU IDs are loaded into the owner cache first, so that GetSku and
            // GetSkuRule inside the line loop can find them.
            var sKUIds = shippingOrderDetailList.GroupBy(g => g.SKU_ID).Select(s => s.Key).ToList();
            ownerInfoService.AddSkus(shippingorderEditDTO.OWNER_ID, sKUIds.ToArray());
            ownerInfoService.AddSkuRules(shippingorderEditDTO.OWNER_ID, sKUIds.ToArray());

            // Only explicitly supplied pack IDs are registered here. Lines that take the SKU's
            // default pack are loaded later by skuPackService.Init.
            skuPackService.Register2(shippingOrderDetailList.Where(w => !string.IsNullOrEmpty(w.PACK_ID)).Select(s => s.PACK_ID).Distinct().ToList());
            // The header and its trade-partner, transport and UDF records are all mapped from the
            // same DTO. The header totals set here are overwritten after the line loop.
            var shippingOrderPo = new shipping_order();
            Mapper.Map(shippingorderEditDTO, shippingOrderPo);
            commonBaseService.AutoFillModelData(shippingOrderPo);
            shippingOrderPo.ConvertNULL(true);
            var trandePartnerPo = new shipping_trade_partner();
            Mapper.Map(shippingorderEditDTO, trandePartnerPo);
            commonBaseService.AutoFillModelData(trandePartnerPo);
            trandePartnerPo.ConvertNULL(true);
            var transportPo = new shipping_transport();
            Mapper.Map(shippingorderEditDTO, transportPo);
            commonBaseService.AutoFillModelData(transportPo);
            transportPo.ConvertNULL(true);

            var oderUdfPo = new shipping_udf();
            Mapper.Map(shippingorderEditDTO, oderUdfPo);
            commonBaseService.AutoFillModelData(oderUdfPo);
            oderUdfPo.ConvertNULL(true);

            // Lines are stamped before mapping so that every detail, lot and UDF record carries
            // the header's ID, owner and status.
            shippingOrderDetailList.ForEach(f =>
            {
                f.SHIPPING_ORDER_ID = shippingorderEditDTO.SHIPPING_ORDER_ID;
                f.OWNER_ID = shippingorderEditDTO.OWNER_ID;
                f.SKU_OWNER_ID = shippingorderEditDTO.OWNER_ID;
                f.ORDER_STATUS_SC = shippingorderEditDTO.ORDER_STATUS_SC;
            });
            var shippingOrderDetails = new List<shipping_order_detail>();
            var detailLots = new List<shipping_detail_lot>();
            var detailUdfs = new List<shipping_detail_udf>();
            // The counter advances only when a line has LINE_ID 0. For example, incoming IDs 0, 5,
            // 0 become 1, 5, 2. Later lot lookups pair records by SHIPPING_ORDER_ID and LINE_ID,
            // so line IDs must be distinct within an order.
            int i = 1;
            foreach (var detail in shippingOrderDetailList)
            {
                if (detail.LINE_ID == 0)
                {
                    detail.LINE_ID = i++;
                }
                var detailPo = new shipping_order_detail();

                // The SKU must exist in the owner cache and must not be marked inactive ("N").
                // Each case raises a different resource message.
                var sku = ownerInfoService.GetSku(detail.SKU_OWNER_ID, detail.SKU_ID);
                if (sku != null)
                {
                    if (sku.IS_ACTIVE == "N")
                    {
                        throw new BusinessException($"{detail.SKU_ID}{R("VAS_000261")}");
                    }
                }
                else
                {
                    throw new BusinessException($"{detail.SKU_ID}{R("VAS_000260")}");
                }

                // A blank name or pack falls back to the SKU's own value. A pack that is still
                // empty, or that Init cannot load, is rejected.
                detail.SKU_NAME = string.IsNullOrEmpty(detail.SKU_NAME) ? sku.SKU_NAME : detail.SKU_NAME;
                detail.PACK_ID = string.IsNullOrEmpty(detail.PACK_ID) ? sku.PACK_ID : detail.PACK_ID;

                if (string.IsNullOrEmpty(detail.PACK_ID))
                {
                    throw new BusinessException($"{detail.PACK_ID}{R("VAS_000253")}");
                }
                skuPackService.Init(detail.PACK_ID);
                if (!skuPackService.HasPack)
                {
                    throw new BusinessException($"{detail.PACK_ID}{R("VAS_000253")}");
                }

                // An EA pack is required because its UOM_ID is the base unit that all line
                // quantities are converted into.
                if (skuPackService.EAPack == null)
                {
                    throw new BusinessException(R("OutboundInfoService_000041"));
                }

                var skuEAUom = skuPackService.EAPack.UOM_ID;

                // Rotation, preallocation and allocation rule IDs come from the SKU rule only when
                // the line leaves them blank.
                var rule = ownerInfoService.GetSkuRule(detail.SKU_OWNER_ID, detail.SKU_ID);

                detail.ROTATION_RULE_ID = string.IsNullOrEmpty(detail.ROTATION_RULE_ID) ? rule.ROTATION_RULE_ID : detail.ROTATION_RULE_ID;
                detail.PREALLOCATE_RULE_ID = string.IsNullOrEmpty(detail.PREALLOCATE_RULE_ID) ? rule.PREALLOCATE_RULE_ID : detail.PREALLOCATE_RULE_ID;
                detail.ALLOCATE_RULE_ID = string.IsNullOrEmpty(detail.ALLOCATE_RULE_ID) ? rule.ALLOCATE_RULE_ID : detail.ALLOCATE_RULE_ID;
                // A line with no UOM is treated as already in base units. Its pack level is then
                // the EA pack.
                detail.EA_UOM_ID = string.IsNullOrEmpty(detail.EA_UOM_ID) ? skuEAUom : detail.EA_UOM_ID;
                detail.UOM_ID = string.IsNullOrEmpty(detail.UOM_ID) ? skuEAUom : detail.UOM_ID;
                // The pack level for the line's UOM supplies the conversion factor. An unknown UOM
                // raises a plain Exception rather than a BusinessException.
                var skuPackUom = skuPackService.GetPackByUom(detail.UOM_ID);
                if (skuPackUom == null)
                {
                    throw new Exception(R("OutboundInfoService_000045"));
                }
                // ORDER_QTY becomes base units. For example, 3 of a UOM with PACK_QTY 12 becomes
                // 36. ORIGINAL_QTY is filled from the converted amount only when it is missing or
                // zero and the amount is positive; a supplied ORIGINAL_QTY is kept unconverted.
                var packQty = skuPackUom.PACK_QTY.Value;

                detail.PACK_QTY = packQty;

                detail.ORDER_QTY = detail.ORDER_QTY * packQty;
                if (detail.ORIGINAL_QTY == null || detail.ORIGINAL_QTY == 0)
                {
                    if (detail.ORDER_QTY > 0)
                    {
                        detail.ORIGINAL_QTY = detail.ORDER_QTY;
                    }
                }
                // For dimensions and weights, null and zero both count as unset and take the SKU's
                // value.
                detail.LENGTH = detail.LENGTH == null || detail.LENGTH == 0 ? sku.LENGTH : detail.LENGTH;
                detail.WIDTH = detail.WIDTH == null || detail.WIDTH == 0 ? sku.WIDTH : detail.WIDTH;
                detail.HEIGHT = detail.HEIGHT == null || detail.HEIGHT == 0 ? sku.HEIGHT : detail.HEIGHT;
                detail.VOLUME = detail.VOLUME == null || detail.VOLUME == 0 ? sku.VOLUME : detail.VOLUME;

                detail.GROSS_WGT = detail.GROSS_WGT == null || detail.GROSS_WGT == 0 ? sku.GROSS_WGT : detail.GROSS_WGT;
                detail.NET_WGT = detail.NET_WGT == null || detail.NET_WGT == 0 ? sku.NET_WGT : detail.NET_WGT;

                // Totals are computed after conversion, so they are per-unit values times base
                // quantity. For example, GROSS_WGT 0.5 with ORDER_QTY 36 gives TOTAL_GROSS_WGT 18.
                // Nonzero totals supplied by the caller are kept.
                detail.TOTAL_GROSS_WGT = detail.TOTAL_GROSS_WGT == null || detail.TOTAL_GROSS_WGT == 0 ? detail.GROSS_WGT * detail.ORDER_QTY : detail.TOTAL_GROSS_WGT;
                detail.TOTAL_NET_WGT = detail.TOTAL_NET_WGT == null || detail.TOTAL_NET_WGT == 0 ? detail.NET_WGT * detail.ORDER_QTY : detail.TOTAL_NET_WGT;

                detail.TOTAL_VOLUME = detail.TOTAL_VOLUME == null || detail.TOTAL_VOLUME == 0 ? detail.VOLUME * detail.ORDER_QTY : detail.TOTAL_VOLUME;
                // The unit price falls back to the SKU rule's SALE_PRICE. TOTAL_AMOUNT treats a
                // null price as 0; for example, a price of 2.5 with ORDER_QTY 36 gives 90.
                detail.UNIT_PRICE = detail.UNIT_PRICE == null || detail.UNIT_PRICE == 0 ? (sku.sku_rule.SALE_PRICE) : detail.UNIT_PRICE;
                detail.TOTAL_AMOUNT = detail.TOTAL_AMOUNT == null || detail.TOTAL_AMOUNT == 0 ? detail.UNIT_PRICE.GetValueOrDefault() * detail.ORDER_QTY : detail.TOTAL_AMOUNT;

                //大订单会把头表的ID给明细，但是实际明细需要是小订单的ID，此处重新获取
                detail.EXTERNAL_ORDER_ID = string.IsNullOrWhiteSpace(detail.EXTERNAL_ORDER_ID) ? shippingorderEditDTO.EXTERNAL_ORDER_ID : detail.EXTERNAL_ORDER_ID;
                // Each line yields a detail record, a lot record and a UDF record. The lot record
                // gets the "OT" default lot attributes for its owner and SKU before auto-fill.
                Mapper.Map(detail, detailPo);
                commonBaseService.AutoFillModelData(detailPo);
                detailPo.ConvertNULL(true);
                shippingOrderDetails.Add(detailPo);
                var detailLot = new shipping_detail_lot();
                Mapper.Map(detail, detailLot);
                detailLot.SetLotAttrDefault(unity, "OT", detailPo.SKU_OWNER_ID, detailPo.OWNER_ID, detailPo.SKU_ID);
                commonBaseService.AutoFillModelData(detailLot);
                detailLots.Add(detailLot);
                var detailUdf = new shipping_detail_udf();
                Mapper.Map(detail, detailUdf);
                commonBaseService.AutoFillModelData(detailUdf);
                detailUdfs.Add(detailUdf);
            }

            // Header totals are summed from the mapped detail records, so they are in base units.
            shippingOrderPo.TOTAL_AMOUNT = shippingOrderDetails.Sum(s => s.TOTAL_AMOUNT);
            shippingOrderPo.TOTAL_ORDER_QTY = shippingOrderDetails.Sum(s => s.ORDER_QTY);
            shippingOrderPo.TOTAL_ORIGINAL_QTY = shippingOrderDetails.Sum(s => s.ORIGINAL_QTY);

            // The process records are built now from the owner's process setting, but they are
            // only inserted inside the transaction.
            var shippingProcessList = GenerateShippingProcessList(shippingorderEditDTO.SHIPPING_ORDER_ID, repo, shippingOrderProcess, OrderStatus.Allocated);
            var shippingProcess = GenerateShippingProcess(shippingorderEditDTO.SHIPPING_ORDER_ID, shippingOrderProcess, shippingProcessList);

            //组合查询条件
            SearchParameters tempSearch = new SearchParameters();
            // Every line's detail and lot fields are merged into one condition set mapped onto
            // vinventory. This lets a single SQL read cover all lines; per-line filtering happens
            // later in memory.
            shippingOrderDetails.ForEach(f =>
            {
                GetSqlWhereByModel<shipping_order_detail, vinventory>(tempSearch, f, "", false, false, false,
                          true, null);
                GetSqlWhereByModel<shipping_detail_lot, vinventory>(tempSearch, detailLots.First(f1 => f1.SHIPPING_ORDER_ID == f.SHIPPING_ORDER_ID &&
                                  f1.LINE_ID == f.LINE_ID)
                                  , "", false, false, false, true, null);
            });
            // Conditions are grouped by field name, and each group becomes one IN condition
            // listing the distinct values from all lines.
            var col = tempSearch.QueryModel.Items.GroupBy(g => g.Field);

            SearchParameters skuPropertySearch = new SearchParameters();
            // Field names are matched against the properties of both tables. A name found on
            // inv_lot_loc_lpn_case is prefixed with that table, since it is checked first;
            // otherwise lot_attribute is used. Names on neither table are dropped. OWNER_ID is
            // skipped because the SQL template already fixes it.
            var lotcols = ReflectionTool.GetPropertyInfosFromCache(typeof(inv_lot_loc_lpn_case)).Select(s => s.Name).ToList();
            var lpncols = ReflectionTool.GetPropertyInfosFromCache(typeof(lot_attribute)).Select(s => s.Name).ToList();

            foreach (var item in col)
            {
                if (item.Key != "OWNER_ID")
                {
                    if (lotcols.Contains(item.Key))
                    {
                        skuPropertySearch.QueryModel.Items.Add(new ConditionItem($"INV_LOT_LOC_LPN_CASE.{item.Key}", QueryMethod.In, item.Select(s => s.Value as string).Distinct().ToArray()));
                    }
                    else if (lpncols.Contains(item.Key))
                    {
                        skuPropertySearch.QueryModel.Items.Add(new ConditionItem($"LOT_ATTRIBUTE.{item.Key}", QueryMethod.In, item.Select(s => s.Value as string).Distinct().ToArray()));

                    }
                }
            }

            // Product-descriptive fields are removed, comparing the part after the table prefix.
            // This keeps stock from being filtered out by name, pack or SKU owner.
            skuPropertySearch.QueryModel.Items.RemoveAll(d => new List<string> { "SKU_NAME", "PACK_ID", "SKU_OWNER_ID" }.Contains(d.Field.Split('.').Last()));
            // Placeholder {0} is the owner and {1} is extra WHERE text. Rows must be OK at an OK
            // location with positive available quantity, which is INV_QTY minus allocated, picked,
            // putaway, takeup and hold. Rows are sorted by that quantity ascending, so the
            // smallest stocks are consumed first.
            string selectSkuPropertySql = @"SELECT INV_LOT_LOC_LPN_CASE.LOT,INV_LOT_LOC_LPN_CASE.LOC,INV_LOT_LOC_LPN_CASE.LPN_ID,INV_LOT_LOC_LPN_CASE.CASE_ID,INV_LOT_LOC_LPN_CASE.KEY_LOT,
                                            INV_LOT_LOC_LPN_CASE.OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID,INV_LOT_LOC_LPN_CASE.SKU_ID,SKU.SKU_NAME,SKU.SKU_NAME2,INV_LOT_LOC_LPN_CASE.INV_QTY,INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY,INV_LOT_LOC_LPN_CASE.PICKED_QTY,INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY,INV_LOT_LOC_LPN_CASE.TAKEUP_QTY,INV_LOT_LOC_LPN_CASE.HOLD_QTY,
                                            (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) AS AVAILABLE_QTY,
                                            LOT_ATTRIBUTE.RECEIPT_ID,LOT_ATTRIBUTE.RECEIPT_LINE_ID,LOT_ATTRIBUTE.RECEIPT_DATE,LOT_ATTRIBUTE.SKU_PROPERTY,LOT_ATTRIBUTE.EXTERNAL_LOT,LOT_ATTRIBUTE.PRODUCE_DATE,LOT_ATTRIBUTE.EXPIRE_DATE,
                                            LOT_ATTRIBUTE.LOT_ATTR01,LOT_ATTRIBUTE.LOT_ATTR02,LOT_ATTRIBUTE.LOT_ATTR03,LOT_ATTRIBUTE.LOT_ATTR04,LOT_ATTRIBUTE.LOT_ATTR05,
                                            LOT_ATTRIBUTE.LOT_ATTR06,LOT_ATTRIBUTE.LOT_ATTR07,LOT_ATTRIBUTE.LOT_ATTR08,LOT_ATTRIBUTE.LOT_ATTR09,LOT_ATTRIBUTE.LOT_ATTR10,
                                            LOT_ATTRIBUTE.LOT_ATTR11,LOT_ATTRIBUTE.LOT_ATTR12,LOT_ATTRIBUTE.LOT_ATTR13,LOT_ATTRIBUTE.LOT_ATTR14,LOT_ATTRIBUTE.LOT_ATTR15,LOT_ATTRIBUTE.VENDOR_ID,SKU.PACK_ID,
                                            LPN.LPN_UDF1,LPN.LPN_UDF2,LPN.LPN_UDF3,LPN.LPN_UDF4,LPN.LPN_UDF5,LPN.LPN_UDF6,LPN.LPN_UDF7,LPN.LPN_UDF8,LPN.LPN_UDF9,LPN.LPN_UDF10,LPN.LPN_REMARK,LOCATION.ZONE_ID
                                            FROM INV_LOT_LOC_LPN_CASE  
                                            LEFT JOIN LOT_ATTRIBUTE ON LOT_ATTRIBUTE.LOT = INV_LOT_LOC_LPN_CASE.LOT
                                            LEFT JOIN SKU ON SKU.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN SKU_RULE ON SKU_RULE.OWNER_ID = INV_LOT_LOC_LPN_CASE.SKU_OWNER_ID AND SKU_RULE.SKU_ID = INV_LOT_LOC_LPN_CASE.SKU_ID
                                            LEFT JOIN LOCATION ON LOCATION.LOC = INV_LOT_LOC_LPN_CASE.LOC
                                            LEFT JOIN LPN ON LPN.LPN_ID = INV_LOT_LOC_LPN_CASE.LPN_ID
                                            WHERE INV_LOT_LOC_LPN_CASE.STATUS='OK' AND LOCATION.STATUS='OK' 
                                            AND (INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY) > 0
                                            AND INV_LOT_LOC_LPN_CASE.OWNER_ID='{0}' {1} ORDER BY INV_LOT_LOC_LPN_CASE.INV_QTY-INV_LOT_LOC_LPN_CASE.ALLOCATED_QTY-INV_LOT_LOC_LPN_CASE.PICKED_QTY-INV_LOT_LOC_LPN_CASE.PUTAWAY_QTY-INV_LOT_LOC_LPN_CASE.TAKEUP_QTY-INV_LOT_LOC_LPN_CASE.HOLD_QTY";

            // Order types "125" and "126" may only draw from locations whose LOC_USAGE_SC is
            // 'XNHW'. Every other order type excludes those locations.
            string skuWhere = skuPropertySearch.GetSqlWhere();
            if (new List<string> { "125", "126" }.Contains(shippingorderEditDTO.ORDER_TYPE_SC))
            {
                skuWhere += $" AND LOCATION.LOC_USAGE_SC = 'XNHW'";
            }
            else
            {
                skuWhere += $" AND LOCATION.LOC_USAGE_SC != 'XNHW'";
            }

            selectSkuPropertySql = string.Format(selectSkuPropertySql, shippingorderEditDTO.OWNER_ID, $" AND {skuWhere}");
            // This one result list is shared by all lines. AVAILABLE_QTY is reduced in memory as
            // lines take stock, so a later line only sees what earlier lines left.
            var skuPropertyResult = repo.SqlQuery<vinventory>(selectSkuPropertySql, null);
            //按最终组合的条件去遍历，循环分摊对应的批次属性
            var shippiongDetailPicks = new List<shipping_pick_detail>();
            // Each UPDATE is paired with its pick record so that a failed update can report the
            // SKU and lot involved.
            var pathSql = new List<Tuple<string, shipping_pick_detail>>();
            foreach (var item in shippingOrderDetails)
            {
                // The line's own conditions are rebuilt here. Field names are unprefixed at this
                // point, so the product fields are removed by exact name.
                var detailLot = detailLots.First(f => f.SHIPPING_ORDER_ID == item.SHIPPING_ORDER_ID && f.LINE_ID == item.LINE_ID);

                var whereDetail = new SearchParameters();
                GetSqlWhereByModel<shipping_order_detail, vinventory>(whereDetail, item, "", false, false, false,
                          true, null);
                GetSqlWhereByModel<shipping_detail_lot, vinventory>(whereDetail, detailLot, "", false, false, false, true, null);

                //排除掉商品信息
                whereDetail.QueryModel.Items.RemoveAll(d => new List<string> { "SKU_NAME", "PACK_ID", "SKU_OWNER_ID" }.Contains(d.Field));

                // The filter on AVAILABLE_QTY > 0 is applied again so that rows drained by earlier
                // lines are skipped.
                var skuInvEnableQty = skuPropertyResult.AsQueryable().Where(whereDetail.QueryModel, "").Where(w => w.AVAILABLE_QTY > 0).ToList();

                var pickQty = item.ORDER_QTY.GetValueOrDefault();
                // A shortfall is thrown before any pick is created. This is outside the
                // transaction's try, so it leaves the method as an exception.
                if (skuInvEnableQty.Sum(s => s.AVAILABLE_QTY) < pickQty)
                {
                    throw new BusinessException($"货品：{item.SKU_ID},库存不足");
                }
                // Greedy fill: each row gives the smaller of the remaining need and its
                // availability. For example, need 36 with rows of 10 and 40: the first gives 10,
                // leaving 26; the second gives 26, keeping 14; then the loop breaks.
                foreach (var inv in skuInvEnableQty)
                {
                    var shipPickDetail = new shipping_pick_detail();
                    shipPickDetail.SHIPPING_ORDER_ID = item.SHIPPING_ORDER_ID;
                    shipPickDetail.ORDER_LINE_ID = item.LINE_ID;
                    shipPickDetail.WH_ID = crrentWH.WH_GID;

                    // The destination location comes from GetPickToLoc, while the target LPN and
                    // case stay the same as the source.
                    shipPickDetail.TO_LOC = commonMethod.GetPickToLoc(inv.LOC, unity);
                    shipPickDetail.ALLOCATE_RULE_ID = string.Empty;

                    shipPickDetail.PACK_ID = item.PACK_ID;
                    shipPickDetail.PACK_QTY = GetDecValue(item.PACK_QTY);
                    shipPickDetail.UOM_ID = item.UOM_ID;
                    shipPickDetail.EA_UOM_ID = item.EA_UOM_ID;

                    // Each pick gets a fresh 32-hex-digit GUID with no hyphens as its ID.
                    shipPickDetail.PICK_ID = Guid.NewGuid().ToString("N");
                    shipPickDetail.PICKED_QTY = 0;
                    shipPickDetail.REVIEWED_QTY = 0;
                    shipPickDetail.SHIPPED_QTY = 0;
                    shipPickDetail.OWNER_ID = inv.OWNER_ID;
                    shipPickDetail.SKU_ID = inv.SKU_ID;
                    shipPickDetail.SKU_NAME = inv.SKU_NAME;
                    shipPickDetail.LOT = inv.LOT;
                    shipPickDetail.KEY_LOT = inv.KEY_LOT;
                    shipPickDetail.LOC = inv.LOC;
                    shipPickDetail.LPN_ID = inv.LPN_ID;
                    shipPickDetail.CASE_ID = inv.CASE_ID;
                    shipPickDetail.TO_LPN_ID = inv.LPN_ID;
                    shipPickDetail.TO_CASE_ID = inv.CASE_ID;
                    shipPickDetail.ORDER_STATUS_SC = OrderStatus.New;

                    if (pickQty > inv.AVAILABLE_QTY)
                    {
                        shipPickDetail.ALLOCATED_QTY = inv.AVAILABLE_QTY;
                        pickQty = GetDecReduce(pickQty, inv.AVAILABLE_QTY);
                        inv.AVAILABLE_QTY = 0;
                    }
                    else
                    {
                        shipPickDetail.ALLOCATED_QTY = pickQty;
                        inv.AVAILABLE_QTY = GetDecReduce(inv.AVAILABLE_QTY, pickQty);
                        pickQty = 0;
                    }
                    if (string.IsNullOrEmpty(shipPickDetail.SKU_OWNER_ID))
                    {
                        shipPickDetail.SKU_OWNER_ID = item.SKU_OWNER_ID;
                    }
                    // Auto-fill runs before the UPDATE text is built, because that text reads
                    // CREATED_BY from this record.
                    AutoFillModelData(shipPickDetail);
                    shipPickDetail.ConvertNULL(true);

                    shippiongDetailPicks.Add(shipPickDetail);
                    // The WHERE clause applies the increment only if the database still has enough
                    // available quantity. Zero rows affected therefore means the stock changed
                    // after the read.
                    pathSql.Add(new Tuple<string, shipping_pick_detail>($@"UPDATE INV_LOT_LOC_LPN_CASE SET ALLOCATED_QTY = ALLOCATED_QTY + {shipPickDetail.ALLOCATED_QTY},UPDATED_BY = '{shipPickDetail.CREATED_BY}',UPDATED_DATE=NOW() WHERE LOT= '{shipPickDetail.LOT}' AND LOC = '{shipPickDetail.LOC}' AND LPN_ID = '{shipPickDetail.LPN_ID}' AND CASE_ID = '{shipPickDetail.CASE_ID}' AND (INV_QTY - ALLOCATED_QTY - PICKED_QTY - PUTAWAY_QTY - TAKEUP_QTY - HOLD_QTY) >= {shipPickDetail.ALLOCATED_QTY} ", shipPickDetail));
                    // The line's allocated quantity builds up across its picks and feeds the line
                    // status and the header total.
                    item.ALLOCATED_QTY = GetDecPlus(item.ALLOCATED_QTY, shipPickDetail.ALLOCATED_QTY);
                    if (pickQty == 0)
                    {
                        break;
                    }
                }
                item.ORDER_STATUS_SC = commonMethod.GetShippingOrderDetailStatus(item.SHIPPING_ORDER_ID, item.LINE_ID, unity, item);
            }
            // The header stays Allocated unless total allocation is below total ordered.
            shippingOrderPo.TOTAL_ALLOCATED_QTY = shippingOrderDetails.Sum(s => s.ALLOCATED_QTY);
            if (shippingOrderPo.TOTAL_ALLOCATED_QTY < shippingOrderPo.TOTAL_ORDER_QTY)
            {
                shippingOrderPo.ORDER_STATUS_SC = OrderStatus.PartAllocated;
            }
            // UPDATEs run before the inserts. Any exception rolls back everything, including stock
            // increments already applied.
            using (var transaction = unitofWork.DataContext.Database.BeginTransaction(IsolationLevel.ReadCommitted))
            {
                try
                {
                    if (pathSql.Any())
                    {
                        foreach (var item in pathSql)
                        {
                            // An UPDATE that matched no row becomes a shortage error, which goes
                            // to the catch and aborts the whole order.
                            if (repo.ExecuteSqlCommand(item.Item1) == 0)
                            {
                                throw new BusinessException($"货品：{item.Item2.SKU_ID},批号：{item.Item2.LOT},库存不足");
                            }
                        }
                    }
                    repo.Insert(shippingOrderPo);
                    repo.Insert(trandePartnerPo);
                    repo.Insert(transportPo);
                    repo.Insert(oderUdfPo);
                    repo.BatchInsert(shippingOrderDetails.ToArray());
                    repo.BatchInsert(detailLots.ToArray());
                    repo.BatchInsert(detailUdfs.ToArray());
                    // The process header is auto-filled just before insert, and each process-list
                    // record is filled inside the loop that follows.
                    commonBaseService.AutoFillModelData(shippingProcess);
                    repo.Insert(shippingProcess);
                    if (shippingProcessList.Any())
                    {
                        shippingProcessList.ForEach(f =>
                        {
                            commonBaseService.AutoFillModelData(f);
                        });
                        repo.BatchInsert(shippingProcessList.ToArray());
                    }
                    if (shippiongDetailPicks.Any())
                    {
                        repo.BatchInsert(shippiongDetailPicks.ToArray());
                    }

                    // Pending changes are saved, then the unit of work commits, and finally the
                    // database transaction commits.
                    unitofWork.DataContext.SaveChanges();
                    unitofWork.Commit();
                    transaction.Commit();

                    // On success the result carries the order ID with IS_OK "Y".
                    syncResults.Add(new SyncResult { DATA_ID = shippingorderEditDTO.SHIPPING_ORDER_ID, IS_OK = "Y" });
                }
                catch (Exception ex)
                {
                    // The original error is logged first. The unit of work is then reset to
                    // discard pending entities, and the transaction is rolled back; a failure
                    // during rollback is only logged at debug level so that it cannot hide the
                    // first error.
                    ex.LogError();
                    try
                    {
                        unitofWork.Reset();
                        transaction.Rollback();
                    }
                    catch (Exception ex1)
                    {
                        ex1.Message.LogDebug();
                    }
                    // The error is reported in the result rather than rethrown. The caller must
                    // therefore check IS_OK and ERROR_MSG.
                    syncResults.Add(new SyncResult { DATA_ID = shippingorderEditDTO.SHIPPING_ORDER_ID, IS_OK = "N", ERROR_MSG = ex.Message });
                }
            }
            // Once the transaction block is reached, the list holds exactly one entry, either
            // success or failure.
            return syncResults;

        }
    }
}
