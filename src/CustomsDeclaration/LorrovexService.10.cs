/*
 * Reads stockup detail rows designated to the logged-in user and collapses them into one DTO per
 * group with summed quantities. SearchStockupByOrders takes one order's unfinished rows that still
 * have quantity left, optionally narrows them to one location, then attaches the matching sku_rule
 * and the location's PK_LOGICAL_LOC before sorting. SearchShippingStockupDetails adds user and
 * designation conditions to the caller's search parameters, pages through the view, and groups by
 * order, SKU, location and status. Both methods copy the first row of each group and overwrite
 * only the quantity fields.
 */
using AutoMapper;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UnitWork;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService.CustomsDeclaration;
using System;
using System.Collections.Generic;
using System.Linq;
using WmsAutoMapper;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public partial class LorrovexService : Quantum.FrameWorkCore.BaseClass.Service.BaseService, SCM.WMS7.Service.IService.CustomsDeclaration.ILorrovexService
    {
        /// <summary>
        /// SearchStockupByOrders
        /// </summary>
        public List<ShippingStockupDetailSkuDTO> SearchStockupByOrders(string orderId, string Loc = "")
        {
            LogEx.LogInfo("SearchStockupByOrders:执行开始");
            var uncompletedStatus = new int[] { OrderStockupStatus.New, OrderStockupStatus.PartStockup };
            // STOCKUP_QTY is cast to decimal? so the difference is nullable, and a null difference
            // fails the > 0 test. For example, 10 stocked and 10 picked gives 0, so the row is
            // dropped.
            var detailList = _repo.GetQueryableByQuery<shipping_stockup_detail>(o => o.SHIPPING_ORDER_ID == orderId && uncompletedStatus.Contains(o.STOCKUP_STATUS_SC)
                                                                                                                        && ((decimal?)o.STOCKUP_QTY - o.PICKED_QTY) > 0 && o.DESIGNATE_BY == LoginUser.UserID && o.IS_DESIGNATE == "Y").ToList();

            // The location filter runs in memory after the database query. A null or empty Loc
            // skips it.
            if (!string.IsNullOrEmpty(Loc))
            {
                detailList = detailList.Where(o => o.LOC == Loc).ToList();
            }

            if (!detailList.Any())
            {
                // Returning early skips the sku_rule and location lookups when nothing matched.
                return new List<ShippingStockupDetailSkuDTO>();
            }
            LogEx.LogInfo($"SearchStockupByOrders:查询返回数据行：{detailList.Count}");
            var detailStock = new List<ShippingStockupDetailSkuDTO>();
            var skuIds = detailList.Select(s => s.SKU_ID).Distinct().ToList();
            var ownerIds = detailList.Select(s => s.OWNER_ID).Distinct().ToList();

            //货品最大最小量
            var skuRuleList = _repo.GetQueryableByQuery<sku_rule>(s => ownerIds.Contains(s.OWNER_ID) && skuIds.Contains(s.SKU_ID));
            var locs = detailList.Select(n => n.LOC).Distinct().ToList();
            var locList = _repo.GetByQuery<location>(q => locs.Contains(q.LOC));
            LogEx.LogInfo("SearchStockupByOrders:查询货品货位");
            // Rows that share location, SKU and owner merge into one DTO even if their other
            // fields differ. Those other fields come from the first row only.
            var query = detailList.GroupBy(g => new { g.LOC, g.SKU_ID, g.OWNER_ID });
            LogEx.LogInfo($"SearchStockupByOrders:根据货主货品货位分组组织数据开始");
            foreach (var detail in query)
            {
                var controlDetail = detail.FirstOrDefault();
                var detailStockDto = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, ShippingStockupDetailSkuDTO>(controlDetail);
                // Two rows with STOCKUP_QTY 5 and 3 give 8.
                detailStockDto.STOCKUP_QTY = detail.Sum(s => s.STOCKUP_QTY);
                detailStockDto.PICKED_QTY = detail.Sum(s => s.PICKED_QTY);
                detailStockDto.SKU_RULE = WmsAutoMapper.Mapper.Map<sku_rule, SkuRuleEditDTO>(skuRuleList.FirstOrDefault(s => s.SKU_ID == detailStockDto.SKU_ID && s.OWNER_ID == detailStockDto.OWNER_ID));
                var loc = locList.FirstOrDefault(n => n.LOC == detailStockDto.LOC);

                // A location that is not found, or has an empty PK_LOGICAL_LOC, leaves the value
                // the mapper copied from the detail row.
                if (loc != null && !string.IsNullOrEmpty(loc.PK_LOGICAL_LOC))
                {
                    detailStockDto.PK_LOGICAL_LOC = loc.PK_LOGICAL_LOC;
                }
                detailStock.Add(detailStockDto);
            }

            LogEx.LogInfo($"SearchStockupByOrders:根据货主货品货位分组组织数据结束");
            // Sorting by logical location, then location, then SKU orders the result by
            // PK_LOGICAL_LOC first.
            return detailStock.OrderBy(s => s.PK_LOGICAL_LOC).ThenBy(o => o.LOC).ThenBy(o => o.SKU_ID).ToList();
        }

        /// <summary>
        /// SearchShippingStockupDetails
        /// </summary>
        public List<ShippingStockupDetailQueryDTO> SearchShippingStockupDetails(Quantum.FrameWorkCore.EFEx.DynamicSearch.SearchParameters search)
        {
            // The two conditions below are added to search.QueryModel.Items, so the caller's
            // search object is changed by this call.
            var resultDtoList = new List<ShippingStockupDetailQueryDTO>();
            //只查询当前验货员的验货任务
            search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = nameof(v_shipping_stockup_detail.DESIGNATE_BY),
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = this.LoginUser.UserID
            });
            //只查询当前验货员已指定的验货任务
            search.QueryModel.Items.Add(new Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.ConditionItem
            {
                Field = nameof(v_shipping_stockup_detail.IS_DESIGNATE),
                Method = Quantum.FrameWorkCore.EFEx.DynamicSearch.Model.QueryMethod.Equal,
                Value = "Y"
            });
            var ALL_result = _repo.GetByPage<v_shipping_stockup_detail>(search, "", false).ToList();
            // Status is part of the key, so the same SKU at the same location stays in separate
            // rows when statuses differ.
            var groupAll = from o in ALL_result
                           group o by new { o.SHIPPING_ORDER_ID, o.SKU_ID, o.LOC, o.STOCKUP_STATUS_SC }
                into g
                           select g;
            foreach (var item in groupAll)
            {
                var controlDetail = item.FirstOrDefault();
                var dto = new ShippingStockupDetailQueryDTO();
                WmsAutoMapper.Mapper.Map(controlDetail, dto);
                dto.PICKED_QTY = item.Sum(s => s.PICKED_QTY);
                // Enumerable.Sum over decimal? ignores nulls and returns 0 when every value is
                // null, so .Value does not throw here.
                dto.STOCKUP_QTY = item.Sum(s => s.STOCKUP_QTY).Value;
                resultDtoList.Add(dto);
            }
            // This sort puts SKU first, unlike SearchStockupByOrders, which sorts by logical
            // location first.
            return resultDtoList.ToConvertValue<List<ShippingStockupDetailQueryDTO>>(true)
                              .OrderBy(o => o.SKU_ID).ThenBy(a => a.PK_LOGICAL_LOC).ThenBy(a => a.LOC)
                              .ToList();
        }
    }
}
