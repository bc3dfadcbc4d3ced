/*
 * Builds daily inventory snapshot rows and sends pick areas to the TMS.
 * OriginalReceiptAdditionRecordInventoryHistory makes one row per receiving history line for each
 * day from after the plan date through the receipt date. It uses cached SKU data for weights,
 * volume, pack counts and free storage days. SetDefaultData applies the owner's data default rule
 * to such rows. WmsPickDetailAreaIdToTms reads picks, locations and zone areas in three queries
 * and posts one message per order.
 */
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor.DataDefaultRule;
using SCM.WMS7.Service.IService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class MivirioService : BaseService, IMivirioService, IAppService
    {
        /// <summary>Months (added to now) the external order id search looks back, as UpdateShippingOrderExternalId does.</summary>
        private const int rangeMonths = -6;

        /// <summary>
        /// Inbound back-fill of the daily inventory snapshots (the mirror of
        /// OriginalOutboundAdditionRecordInventoryHistory): goods received after their plan date
        /// (date) are added to every daily snapshot from the day after the plan date through the
        /// receipt date, one row per receiving history line.
        /// </summary>
        private List<inventory_history> OriginalReceiptAdditionRecordInventoryHistory(string date,
            DateTime receiptDate, receipt order, List<receipt_detail_history> historys)
        {
            // DateTime.Parse reads date with the current culture, and .Date drops any time of day.
            DateTime planDate = DateTime.Parse(date).Date;

            // The plan day itself gets no rows. With the plan on day D and the receipt on D+3,
            // days D+1 to D+3 get rows, three times the history line count. A receipt on or before
            // D gives an empty list.
            DateTime day = planDate.AddDays(1);

            // Registers the distinct SKUs of the history lines with cacheOwnerInfo before the loop
            // reads each one through GetSku and GetSkuRule.
            cacheOwnerInfo.AddSkus(order.OWNER_ID, historys.Select(p => p.SKU_ID).Distinct().ToArray());

            var inventoryHistorys = new List<inventory_history>();

            while (day <= receiptDate)
            {
                foreach (var item in historys)
                {
                    var ih = new inventory_history();

                    // The row starts from the history line's data through MapData; the assignments
                    // below then set the snapshot fields.
                    ih = item.MapData(ih);

                    ih.GUID = Guid.NewGuid().ToString("N");
                    // INV_DAY keeps the day as yyyy-MM-dd text, and INV_DAY_NEW keeps the same day
                    // at midnight.
                    ih.INV_DAY = day.ToString("yyyy-MM-dd");
                    ih.INV_DAY_NEW = Convert.ToDateTime(day.ToString("yyyy-MM-dd"));
                    ih.STORAGE_GEN_MODE = StorageGenMode.DailyInv;
                    ih.IS_BILLING = "N";
                    // Every daily row carries the line's full received quantity, not a share of
                    // it.
                    ih.INV_QTY = item.RECEIVED_QTY;
                    ih.INV_DAYS = this.GetDays(day, planDate);
                    // RECEIPT_DATE records the plan date, not receiptDate, and GetDays counts from
                    // that same day.
                    ih.RECEIPT_DATE = planDate;

                    // When the SKU is not found, weights and volume stay unset, the pallet and
                    // case counts become 0 and PACK_ID is null.
                    var sku = cacheOwnerInfo.GetSku(order.OWNER_ID, item.SKU_ID, false);

                    // A total is set only when the SKU has that figure; for example, a net weight
                    // of 2.5 on 40 units gives 100.
                    if (sku != null && sku.NET_WGT != null)
                    {
                        ih.TOTAL_NET_WEIGHT = sku.NET_WGT * ih.INV_QTY;
                    }

                    if (sku != null && sku.GROSS_WGT != null)
                    {
                        ih.TOTAL_GROSS_WEIGHT = sku.GROSS_WGT * ih.INV_QTY;
                    }

                    if (sku != null && sku.VOLUME != null)
                    {
                        ih.TOTAL_VOLUME = sku.VOLUME * ih.INV_QTY;
                    }

                    if (sku != null)
                    {
                        // skuPackService is shared, so Init must switch it to this SKU's pack
                        // before GetPackDetail is read.
                        this.skuPackService.Init(sku.PACK_ID);

                        decimal boxQty = this.skuPackService.GetPackDetail("4")?.PACK_QTY ?? 0;
                        decimal handerQty = this.skuPackService.GetPackDetail("3")?.PACK_QTY ?? 0;

                        // The counts divide by the pack quantities of details 4 and 3 and round to
                        // two decimals. They are 0 when that pack quantity is missing or zero. For
                        // example, 120 units with 48 per detail-4 pack give LPN_QTY 2.5, and 12
                        // per detail-3 pack give CASE_QTY 10.
                        ih.LPN_QTY = boxQty == 0 ? 0 : decimal.Round(ih.INV_QTY.GetValueOrDefault() / boxQty, 2);
                        ih.CASE_QTY = handerQty == 0 ? 0 : decimal.Round(ih.INV_QTY.GetValueOrDefault() / handerQty, 2);
                    }
                    else
                    {
                        ih.LPN_QTY = 0;
                        ih.CASE_QTY = 0;
                    }

                    ih.PACK_ID = sku?.PACK_ID;

                    var rule = cacheOwnerInfo.GetSkuRule(order.OWNER_ID, item.SKU_ID);

                    // Free storage days default to 0 and take the SKU rule's value only when the
                    // rule sets one.
                    ih.FREE_STORAGE_DAYS = 0;
                    if (rule != null && rule.FREE_STORAGE_DAYS != null)
                    {
                        ih.FREE_STORAGE_DAYS = rule.FREE_STORAGE_DAYS;
                    }

                    ih.AVAILABLE_QTY = 0;

                    // The audit fields are cleared, dropping whatever MapData left there, before
                    // AutoFillModelData fills the row.
                    ih.CREATED_BY = null;
                    ih.CREATED_DATE = null;

                    ih.UPDATED_BY = null;
                    ih.UPDATED_DATE = null;

                    this.AutoFillModelData(ih);
                    inventoryHistorys.Add(ih);
                }
                day = day.AddDays(1);
            }

            return inventoryHistorys;
        }

        /// <summary>
        /// Applies the owner's data default rule to the snapshot rows, each with its SKU's data, as
        /// the daily inventory snapshot does (InvService).
        /// </summary>
        private void SetDefaultData(string ownerId, List<inventory_history> inventoryHistorys)
        {
            // The processor is set up for this owner; without a data default setting, the rows are
            // left as they are.
            var processor = _unity.Resolve<DataDefaultRuleInventoryHistoryProcessor>();
            processor.Init(ownerId);
            if (!processor.HasSetting)
            {
                return;
            }
            foreach (var ih in inventoryHistorys)
            {
                // SKU data is looked up under SKU_OWNER_ID, or under OWNER_ID when SKU_OWNER_ID is
                // empty.
                var skuOwnerId = string.IsNullOrEmpty(ih.SKU_OWNER_ID) ? ih.OWNER_ID : ih.SKU_OWNER_ID;
                // For each row, the processor first gets the row and then the SKU's data, built
                // from the SKU, rule, UDF and alias caches. SetDataDefault then applies the
                // defaults to that same row.
                processor.SetInventoryData(ih);
                processor.SetSkuData(MapUtil.BuilderDTO<SkuEditDTO>(cacheOwnerInfo.GetSku(skuOwnerId, ih.SKU_ID),
                    cacheOwnerInfo.GetSkuRule(skuOwnerId, ih.SKU_ID),
                    cacheOwnerInfo.GetSkuUdf(skuOwnerId, ih.SKU_ID),
                    cacheOwnerInfo.GetSkuAlias(skuOwnerId, ih.SKU_ID)));
                processor.SetDataDefault(ih);
            }
        }

        /// <summary>
        /// 调用老TMS拣货/上架包材使用类型: tells the TMS, through its web API client, the areas its pick details are
        /// picked from (the pick location's zone and the zone's areas), one call per order, on allocation
        /// (operateType Allocate) or its cancel (CancelAllocate, with the picks that are left). The TMS answers the
        /// order id; a refusal is thrown by the client.
        /// </summary>
        public void WmsPickDetailAreaIdToTms(List<string> orderIds, string operateType = "")
        {
            // A null or empty list makes no query and no call.
            if (orderIds == null || orderIds.Count == 0)
            {
                return;
            }
            // Three set-based reads (the picks, their locations' zones and the zones' areas) serve
            // every order, and only the needed columns are projected.
            var picks = _repo.GetQueryableByQuery<shipping_pick_detail>(n => orderIds.Contains(n.SHIPPING_ORDER_ID), false)
                .Select(n => new { n.SHIPPING_ORDER_ID, n.PICK_ID, n.SKU_ID, n.LOC, n.ALLOCATED_QTY, n.PICKED_QTY }).ToList();
            var locs = picks.Select(n => n.LOC).Distinct().ToList();
            // ToDictionary needs each LOC to appear only once among the locations read.
            var locZones = _repo.GetQueryableByQuery<location>(n => locs.Contains(n.LOC), false)
                .Select(n => new { n.LOC, n.ZONE_ID }).ToList().ToDictionary(n => n.LOC, n => n.ZONE_ID);
            // Null and empty zones are dropped, so the area query only sees real zone ids.
            var zoneIds = locZones.Values.Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList();
            var zoneAreas = _repo.GetQueryableByQuery<area_detail>(n => zoneIds.Contains(n.ZONE_ID), false)
                .Select(n => new { n.ZONE_ID, n.AREA_ID }).ToList();
            var client = new SCM.WMS7.Proxy.ThirdParty.TMSWebApiServiceClient();
            // Distinct pushes a repeated order id only once. An order with no picks is still
            // pushed, with an empty DETAILS list.
            foreach (var orderId in orderIds.Distinct())
            {
                var details = picks.Where(n => n.SHIPPING_ORDER_ID == orderId).Select(n =>
                {
                    // A pick with no LOC, or with a location that is not found, gets a null zone.
                    // No area row read here has a null zone, so that pick's AREA_ID is an empty
                    // string.
                    var zoneId = n.LOC != null && locZones.TryGetValue(n.LOC, out var zone) ? zone : null;
                    // AREA_ID joins the zone's distinct areas with commas, for example A1,A2. QTY
                    // adds the allocated and picked quantities with nulls as 0, so 3 allocated and
                    // 2 picked send 5.
                    return new
                    {
                        n.PICK_ID,
                        n.SKU_ID,
                        n.LOC,
                        ZONE_ID = zoneId,
                        AREA_ID = string.Join(",", zoneAreas.Where(a => a.ZONE_ID == zoneId).Select(a => a.AREA_ID).Distinct()),
                        QTY = n.ALLOCATED_QTY.GetValueOrDefault() + n.PICKED_QTY.GetValueOrDefault()
                    };
                }).ToList();
                // One call per order, with tk carrying the current user session id. An exception
                // from the client ends the loop, so later orders are not sent.
                client.Push<string, object>("Customization/WmsPickDetailAreaIdToTms", new
                {
                    ORDER_ID = orderId,
                    OPERATE_TYPE = operateType,
                    DETAILS = details,
                    tk = Quantum.FrameWorkCore.UserSession.UserContext.GetUserSessionID()
                });
            }
        }
    }
}
