/*
 * Turns shipping pick and order-detail rows into suit-level figures, where a row's LOT_ATTR01
 * holds the suit SKU that bom_detail lists under SKU_ID. GetWavePickBomList groups a wave's pick
 * details, either by caller-chosen fields or by owner, suit and location, then divides the summed
 * quantities by the suit's BOM quantity. GetShippingBomData reads one order's rows for one suit
 * through SearchOrderDetails and keeps only main-component rows. It then folds those rows into a
 * single row whose quantities are bounded by the weakest component. SearchOrderDetails pages the
 * shipping detail view, drops non-main components and fills description texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.IService;
using SCM.WMS7.DTO.Customization.Sony;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.Framework;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.Service.Common;


namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class SonyService : BaseService, ISonyService, ICustomizedImport
    {
        /// <summary>
        /// 获取波次检货单中BOM序列
        /// </summary>
        /// <returns></returns>
        public List<WavePickDetailSumQueryDTO> GetWavePickBomList(string waveId, string fromLoc, string ownerID,
           string skuID, string customerid, string isshipping = "N", List<string> groupFields = null, List<string> locUsageSc = null)
        {
            List<WavePickDetailSumQueryDTO> resBomItems = new List<WavePickDetailSumQueryDTO>();
            List<ShippingPickDetailQueryDTO> pickDetailInfos = GetPickDetailInfos(waveId, ownerID,
                fromLoc, skuID, customerid, isshipping, true, "Y");

            if (locUsageSc != null && locUsageSc.Count > 0)
            {
                // Collects the location codes whose usage code is in the requested list.
                var locIds = _repo.GetByQuery<SCM.WMS7.Model.Models.location>(q => locUsageSc.Contains(q.LOC_USAGE_SC)).Select(s => s.LOC).Distinct().ToList();
                // If no location has a requested usage, the filter is skipped and every pick
                // detail is kept.
                if (locIds != null && locIds.Count > 0)
                {
                    pickDetailInfos = pickDetailInfos.Where(s => locIds.Contains(s.LOC)).ToList();
                }
            }

            // Returns an empty list before any BOM or SKU lookup when nothing is left to group.
            if (pickDetailInfos == null || !pickDetailInfos.Any())
            {
                return resBomItems;
            }

            if (groupFields != null && groupFields.Count > 0)
            {
                // The fixed field list minus the caller's group fields is passed to
                // DynamicMultiGroup as its second list, next to the quantity fields and PICK_ID.
                List<string> remainGroupFields = new List<string>()
                {
                    "OWNER_ID",
					"SKU_OWNER_ID",
                    "SKU_ID",
                    "SKU_NAME",
                    "LOC",
                    "UOM_ID",
                    "PACK_ID",
                    "PACK_QTY",
                    "LOT",
                    "KEY_LOT",
                    "LPN_ID",
                    "CASE_ID",
                    "LOT_ATTR01"
                }.Except(groupFields).ToList();

                var groupWay = new DynamicMultiGroup<ShippingPickDetailQueryDTO, WavePickDetailSumQueryDTO>(groupFields, remainGroupFields,
                    new List<string>() { "STOCKUP_QTY", "ALLOCATED_QTY", "PICKED_QTY", "SHIPPED_QTY", "REVIEWED_QTY" }, new List<string> { "PICK_ID" });
                resBomItems = groupWay.GroupTo(pickDetailInfos);
            }
            else
            {
                // Default grouping gives one row per SKU owner, owner, suit code and location,
                // with quantities summed and PICK_IDs comma-joined, so picks P1 and P2 give
                // "P1,P2".
                resBomItems = pickDetailInfos.GroupBy(p => new { p.SKU_OWNER_ID, p.OWNER_ID, p.LOT_ATTR01, p.LOC }).Select(g => new WavePickDetailSumQueryDTO
                {
                    WAVE_ID = waveId,
                    SKU_OWNER_ID = g.Key.SKU_OWNER_ID,
                    OWNER_ID = g.Key.OWNER_ID,
                    LOT_ATTR01 = g.Key.LOT_ATTR01,
                    LOC = g.Key.LOC,

                    STOCKUP_QTY = g.Sum(s => s.STOCKUP_QTY),
                    ALLOCATED_QTY = g.Sum(s => s.ALLOCATED_QTY),
                    PICKED_QTY = g.Sum(s => s.PICKED_QTY),
                    SHIPPED_QTY = g.Sum(s => s.SHIPPED_QTY),
                    REVIEWED_QTY = g.Sum(s => s.REVIEWED_QTY),
                    PICK_ID = String.Join(",", g.Select(s => s.PICK_ID).ToArray())
                }).ToList();
            }
            //获取sku的名称
            var ownerIdList = resBomItems.Select(p => p.OWNER_ID).Distinct().ToList();
            // Suit codes from LOT_ATTR01 drive both lookups below, which load BOM lines and SKUs
            // once for all rows and are then matched in memory per row.
            var bomSkuIdList = resBomItems.Select(p => p.LOT_ATTR01).Distinct().ToList();
            var bom = _repo.GetByQuery<SCM.WMS7.Model.Models.bom_detail>(p =>
                    ownerIdList.Contains(p.OWNER_ID) && bomSkuIdList.Contains(p.SKU_ID), true);
            var bomSkus = _repo.GetByQuery<SCM.WMS7.Model.Models.sku>(p =>
                ownerIdList.Contains(p.OWNER_ID) && bomSkuIdList.Contains(p.SKU_ID));

            foreach (var resItem in resBomItems)
            {
                // SKU_NAME stays null when no SKU row matches the owner and suit code.
                resItem.SKU_NAME = bomSkus.FirstOrDefault(p => p.OWNER_ID == resItem.OWNER_ID && p.SKU_ID == resItem.LOT_ATTR01)?.SKU_NAME;

                //求用量
                var singleBom = bom.Where(p => p.OWNER_ID == resItem.OWNER_ID && p.SKU_ID == resItem.LOT_ATTR01).ToList();
                // One row without BOM lines throws and ends the whole query, not just that row.
                if (singleBom == null || !singleBom.Any())
                {
                    throw new BusinessException(string.Format(C.R("CustomsDeclaration_000209"), waveId, resItem.OWNER_ID, resItem.LOT_ATTR01));
                }
                // The divisor sums BOM_QTY over all lines of the suit, so lines of 2 and 3 give 5,
                // and an allocated quantity of 10 becomes 2 suits.
                decimal bomQty = singleBom.Sum(p => p.BOM_QTY);
                resItem.STOCKUP_QTY = resItem.STOCKUP_QTY / bomQty;
                resItem.ALLOCATED_QTY = resItem.ALLOCATED_QTY / bomQty;
                resItem.PICKED_QTY = resItem.PICKED_QTY / bomQty;
                resItem.SHIPPED_QTY = resItem.SHIPPED_QTY / bomQty;
                resItem.REVIEWED_QTY = resItem.REVIEWED_QTY / bomQty;
            }

            // Rows whose allocated suit count is not positive are left out of the result.
            return resBomItems.Where(p => p.ALLOCATED_QTY > 0).ToList();
        }

        /// <summary>
        /// 出货单拣货情况BOM统计查询-SONY客制
        /// </summary>
        /// <param name="orderId"></param>
        /// <param name="suitCode"></param>
        /// <returns></returns>
        /// <exception cref="BusinessException"></exception>
        public SonyShippingBomDataQuery GetShippingBomData(string orderId, string suitCode)
        {
            if (string.IsNullOrEmpty(orderId))
            {
                throw new BusinessException("订单号不能为空");
            }
            if (string.IsNullOrEmpty(suitCode))
            {
                throw new BusinessException("套装代码不能为空");
            }
            var search = new SearchParameters();
            // Order details are read with one search using a page size of 1000, filtered by order
            // and suit code.
            search.PageInfo.PageSize = 1000;
            search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("SHIPPING_ORDER_ID",
                        Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, orderId));
            search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem("LOT_ATTR01",
            Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal, suitCode));
            // SearchOrderDetails has already removed rows that are non-main components of their
            // suit.
            var orderDetails = this.SearchOrderDetails(search);

            if (orderDetails == null || !orderDetails.Any())
            {
                // Callers get null, not an empty object, when the order has no rows for this suit.
                return null;
            }

            // BOM lines are looked up only for the first row's owner.
            var ownerId = orderDetails.First().OWNER_ID;

            var boms = _repo.GetByQuery<SCM.WMS7.Model.Models.bom_detail>(q => q.OWNER_ID == ownerId && q.SKU_ID == suitCode && q.IS_MAIN_CONPONENT == "Y");
            // Active OrderStatus codes supply the status description. The first code that matches
            // a row is used.
            var statusDetails = _repo.GetByQuery<SCM.WMS7.Model.Models.sys_code_detail>(q => q.SYS_CODE_TYPE == "OrderStatus" && q.IS_ACTIVE.Equals("Y"));

            var list = new List<SonyShippingBomDataQuery>();
            foreach (var item in orderDetails)
            {
                var shippingBomDataQuery = new SonyShippingBomDataQuery();
                shippingBomDataQuery.Extend(item);
                if (statusDetails.Any(a => a.SYS_CODE == item.ORDER_STATUS_SC))
                {
                    shippingBomDataQuery.ORDER_STATUS_SC_DESCR = statusDetails.First(f => f.SYS_CODE == item.ORDER_STATUS_SC).SYS_CODE_DESCR_CH;
                }
                // Only rows whose SKU is a main component of the suit go into the list, each with
                // that component's BOM quantity.
                if (boms.Any(a => a.COMPONENT_SKU_ID == item.SKU_ID))
                {
                    shippingBomDataQuery.BOM_QTY = boms.First(f => f.COMPONENT_SKU_ID == item.SKU_ID).BOM_QTY;
                    list.Add(shippingBomDataQuery);
                }
            }

            // List.First needs at least one matched main-component row; with none it throws
            // InvalidOperationException.
            var first = list.First();
            // For each component this gives whole suits covered. With BOM_QTY 2, picked 5 and
            // shipped 2, that is floor(7/2)=3 in total, 2 picked and 1 shipped.
            var result = list.Where(w => w.BOM_QTY > 0).Select(s => new { ORDER_SUIT_QTY = Math.Floor((decimal)((s.PICKED_QTY + s.SHIPPED_QTY) / s.BOM_QTY)), PICKED_SUIT_QTY = Math.Floor((decimal)(s.PICKED_QTY / s.BOM_QTY)), SHIPPED_SUIT_QTY = Math.Floor((decimal)(s.SHIPPED_QTY / s.BOM_QTY)), s.ORDER_STATUS_SC, s.ORDER_STATUS_SC_DESCR });
            return new SonyShippingBomDataQuery()
            {
                SHIPPING_ORDER_ID = first.SHIPPING_ORDER_ID,
                LINE_ID = first.LINE_ID,
                OWNER_ID = first.OWNER_ID,
                SKU_ID = first.LOT_ATTR01,
                LOT_ATTR01 = first.LOT_ATTR01,

                ORDER_QTY = Math.Floor((decimal)(first.ORDER_QTY / first.BOM_QTY)),
                PICKED_QTY = result.Min(m => m.ORDER_SUIT_QTY) - result.Min(m => m.SHIPPED_SUIT_QTY),
                SHIPPED_QTY = result.Min(m => m.SHIPPED_SUIT_QTY),

                ORDER_STATUS_SC = result.OrderBy(o => o.PICKED_SUIT_QTY + o.SHIPPED_SUIT_QTY).Last().ORDER_STATUS_SC,
                ORDER_STATUS_SC_DESCR = result.OrderBy(o => o.PICKED_SUIT_QTY + o.SHIPPED_SUIT_QTY).Last().ORDER_STATUS_SC_DESCR
            };

        }


        public List<SonyOrderDetailDataQuery> SearchOrderDetails(SearchParameters search)
        {
            // Reads one page of the shipping detail view and maps it to DTOs.
            List<SonyOrderDetailDataQuery> dtos = AutoMapperTool.Map<List<SCM.WMS7.Model.Models.v_shipping_detail_list>, List<SonyOrderDetailDataQuery>>(_repo.GetByPage<SCM.WMS7.Model.Models.v_shipping_detail_list>(search).ToList());

            if (!dtos.Any())
            {
                return dtos;
            }
            var bomSkuIds = dtos.Select(n => n.LOT_ATTR01).Distinct().RemoveNull();

            // Non-main BOM lines are read only for the first row's owner.
            var ownerId = dtos.First().OWNER_ID;

            var boms = _repo.GetByQuery<SCM.WMS7.Model.Models.bom_detail>(q => q.OWNER_ID == ownerId && bomSkuIds.Contains(q.SKU_ID) && q.IS_MAIN_CONPONENT == "N");

            // Keys take the form "suit,component", for example "S1,C9".
            var keyIds = boms.Select(n => n.SKU_ID + "," + n.COMPONENT_SKU_ID);


            // A row is dropped when its LOT_ATTR01 and SKU_ID pair matches a non-main BOM line.
            dtos = dtos.Where(n => !keyIds.Contains(n.LOT_ATTR01 + "," + n.SKU_ID)).ToList();


            var orderStatusSetting = new SysCodeSetting(SysCodeSetting.ORDER_STATUS, _unity);
            var skuPropertyDesrDcit = CommonMethod.GetConvertAttrCodeDictionary("SkuProperty", _unity);
            foreach (var dto in dtos)
            {

                dto.ORDER_STATUS_DESCR = orderStatusSetting.GetDetailName(dto.ORDER_STATUS_SC);
                // Falls back to the raw property code when the dictionary has no entry for it.
                dto.SKU_PROPERTY_DESCR = skuPropertyDesrDcit.ContainsKey(dto.SKU_PROPERTY) ? skuPropertyDesrDcit[dto.SKU_PROPERTY] : dto.SKU_PROPERTY;
            }


            return dtos;
        }

    }
}
