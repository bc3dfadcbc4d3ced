/*
 * Builds one leftover-material row per work order for a single SKU and external lot.
 * GetMaterialReturnList takes the SKU, lot, SO_UDF12 and case filters out of the search, applies
 * the remaining filters to shipping orders, and widens the match to every shipping order that
 * shares a matched EXTERNAL_ORDER_ID. It then joins those orders to pick-list lines for the SKU
 * and lot. BuildMaterialReturnList totals shipped quantities by order type, and moved quantities
 * from inventory moves whose EXTERNAL_MOVE_ID is the same work order id. Order-type codes come
 * from GDOrderType system codes stored in the shared _codeDetails field, which must be loaded
 * before GetOrderTypeBySysCode runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.CustomsDeclaration.BRINEZO;
using SCM.WMS7.Service.Common.ApplicationService;
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    /// <summary>
    /// 工单详情服务
    /// </summary>
    public partial class BRINEZOService : AppServiceBase
    {


        /// <summary>
        /// 根据条件获取所对应的料工单详情列表信息
        /// </summary>
        public List<MaterialReturnQueryDTO> GetMaterialReturnList(SearchParameters search)
        {
            // An empty value here means the caller did not supply that filter; the checks further
            // down rely on this.
            var skuId = string.Empty;
            var extLot = string.Empty;
            var udf12 = string.Empty;
            var caseId = string.Empty;
            // The item is removed so that the dynamic query on shipping_order does not try to
            // filter on a field that belongs to the pick list; the same applies to the next three
            // blocks.
            if (search.QueryModel.Items.Any(c => c.Field == "SKU_ID"))
            {
                var item = search.QueryModel.Items.First(c => c.Field == "SKU_ID");
                search.QueryModel.Items.Remove(item);
                skuId = item.Value.ToString();
            }
            if (search.QueryModel.Items.Any(c => c.Field == "EXTERNAL_LOT"))
            {
                var item = search.QueryModel.Items.First(c => c.Field == "EXTERNAL_LOT");
                search.QueryModel.Items.Remove(item);
                extLot = item.Value.ToString();
            }
            // SO_UDF12 lives in shipping_udf, so it is taken out here and applied through a
            // separate lookup below.
            if (search.QueryModel.Items.Any(c => c.Field == "SO_UDF12"))
            {
                var item = search.QueryModel.Items.First(c => c.Field == "SO_UDF12");
                search.QueryModel.Items.Remove(item);
                udf12 = item.Value.ToString();
            }
            if (search.QueryModel.Items.Any(c => c.Field == "CASE_ID"))
            {
                var item = search.QueryModel.Items.First(c => c.Field == "CASE_ID");
                search.QueryModel.Items.Remove(item);
                caseId = item.Value.ToString();
            }
            // The date filter is kept but renamed, so the order date criterion filters shipping
            // orders by their requested ship date.
            if (search.QueryModel.Items.Any(c => c.Field == "ORDER_DATE"))
            {
                search.QueryModel.Items.Where(c => c.Field == "ORDER_DATE").ToList().ForEach(c =>
                {
                    c.Field = "REQUEST_SHIP_DATE";//发货日期
                });
            }
            // SKU and lot are required because both the pick-list query and the move-detail query
            // match on them exactly.
            if (string.IsNullOrEmpty(skuId) || string.IsNullOrEmpty(extLot))
            {
                throw new BusinessException("货品代码和批次号不能为空");
            }
            // Only the filters left in the search (including the renamed date) are applied at this
            // point.
            IQueryable<shipping_order> soQueryable = repo.GetQueryableByQuery<shipping_order>(search);
            if (!string.IsNullOrEmpty(udf12))
            {
                // The candidate order ids are first loaded into memory. They are then narrowed to
                // those whose shipping_udf row has the given SO_UDF12 value, and the order query
                // is restricted to the survivors.
                var soIds = soQueryable.Select(c => c.SHIPPING_ORDER_ID).ToList();
                soIds = repo.GetQueryableByQuery<shipping_udf>(c => soIds.Contains(c.SHIPPING_ORDER_ID) && c.SO_UDF12 == udf12, false).Select(c => c.SHIPPING_ORDER_ID).ToList();
                soQueryable = soQueryable.Where(c => soIds.Contains(c.SHIPPING_ORDER_ID));
            }
            // These EXTERNAL_ORDER_ID values act as work order ids. Every shipping order carrying
            // one of them is fetched again, so orders the filters excluded still count toward that
            // work order.
            var workOrderIds = soQueryable.Select(c => c.EXTERNAL_ORDER_ID).Distinct().ToList();
            //重新获取满足条件的出货单
            soQueryable = repo.GetQueryableByQuery<shipping_order>(c => workOrderIds.Contains(c.EXTERNAL_ORDER_ID), false);
            // Pick lines are limited to the requested SKU and lot, and to the case when one was
            // given.
            IQueryable<v_shipping_pick_list> pickListQueryable = repo.GetQueryableByQuery<v_shipping_pick_list>(c => c.SKU_ID == skuId && c.EXTERNAL_LOT == extLot, false);
            if (!string.IsNullOrEmpty(caseId))
            {
                pickListQueryable = pickListQueryable.Where(c => c.CASE_ID == caseId);
            }
            // The join keeps only the pick-line side, yielding the SKU/lot pick lines of every
            // shipping order of the selected work orders.
            var so_detail = soQueryable.Join(pickListQueryable, order => order.SHIPPING_ORDER_ID, orderDetail => orderDetail.SHIPPING_ORDER_ID,
            (order, orderDetail) => orderDetail);
            var dataList = BuildMaterialReturnList(skuId, caseId, extLot, so_detail);
            return dataList;
        }
        /// <summary>
        /// 构建满足条件料工单余料数据
        /// </summary>
        private List<MaterialReturnQueryDTO> BuildMaterialReturnList(string skuId, string caseId, string extLot, IQueryable<v_shipping_pick_list> s_detail)
        {
            List<MaterialReturnQueryDTO> queryRes = new List<MaterialReturnQueryDTO>();
            // Pick lines with an empty EXTERNAL_ORDER_ID are left out, so no row is built for
            // them.
            var workOrderIds = s_detail.Where(c => !string.IsNullOrEmpty(c.EXTERNAL_ORDER_ID)).Select(c => c.EXTERNAL_ORDER_ID).Distinct().ToList();
            //料工单类型系统码
            _codeDetails = GetGdOrderTypeDetail();
            //料工单所有相关字移动单
            List<string> relatedType = new List<string> { "工废移动单", "料废移动单", "正常余料退回移动单" };
            // The move types of all three related kinds are combined so that one query fetches
            // every scrap and return move for these work orders. Cancelled moves are excluded.
            List<string> moveType = GetOrderTypeBySysCode(relatedType);
            var S_item_moveQueryable = repo.GetByQuery<inv_move>(c => workOrderIds.Contains(c.EXTERNAL_MOVE_ID) && moveType.Contains(c.MOVE_TYPE_SC) && c.MOVE_STATUS_SC != CommonStatus.Cancelled, true, false);
            var S_item_moveDetailQueryable = repo.GetByQuery<inv_move_detail>(c => c.SKU_ID == skuId && c.EXTERNAL_LOT == extLot, true, false);
            // Joining headers to details on MOVE_ID keeps only the detail lines for this SKU and
            // lot that belong to a qualifying move.
            IEnumerable<inv_move_detail> relations = S_item_moveQueryable.Join(S_item_moveDetailQueryable, order => order.MOVE_ID, orderDetail => orderDetail.MOVE_ID, (order, orderDetail) => orderDetail);
            if (!string.IsNullOrEmpty(caseId))
            {
                relations = relations.Where(c => c.CASE_ID == caseId);
            }
            // Only pick lines whose ORDER_STATUS_SC is one of these two values count toward the
            // shipped quantity.
            List<int> shipStatus = new List<int> { 55, 60 };
            //工单用量类型
            var useMove = GetOrderTypeBySysCode(new List<string> { "工单用量出库单" });
            //工单叫料单类型
            var requireMove = GetOrderTypeBySysCode(new List<string> { "工单叫料单" });
            //工废类型
            var industrialWasteMove = GetOrderTypeBySysCode(new List<string> { "工废移动单" });
            //料废类型
            var materialWasteMove = GetOrderTypeBySysCode(new List<string> { "料废移动单" });
            //余料退回类型
            var materialReturnMove = GetOrderTypeBySysCode(new List<string> { "正常余料退回移动单" });
            // Each distinct work order id yields one DTO, in the order the ids were collected.
            foreach (var item in workOrderIds)
            {
                var s_detials = s_detail.Where(c => c.EXTERNAL_ORDER_ID == item).ToList();
                decimal useQty = s_detials.Where(c => useMove.Contains(c.ORDER_TYPE_SC)).Sum(x => x.SHIPPED_QTY);//已领用量(工单用量+叫料)
                decimal requireQty = s_detials.Where(c => requireMove.Contains(c.ORDER_TYPE_SC)).Sum(x => x.SHIPPED_QTY);//叫料数量
                var itemMoveIds = S_item_moveQueryable.Where(c => c.EXTERNAL_MOVE_ID == item && industrialWasteMove.Contains(c.MOVE_TYPE_SC)).Select(c => c.MOVE_ID).Distinct().ToList();
                // Move ids are found per type on the headers, then their detail quantities are
                // summed. A type with no moves sums to zero.
                decimal? industrialWasteQty = relations.Where(c => itemMoveIds.Contains(c.MOVE_ID)).Sum(x => x.MOVE_QTY);//工废数量
                itemMoveIds = S_item_moveQueryable.Where(c => c.EXTERNAL_MOVE_ID == item && materialWasteMove.Contains(c.MOVE_TYPE_SC)).Select(c => c.MOVE_ID).Distinct().ToList();
                decimal? materialWasteQty = relations.Where(c => itemMoveIds.Contains(c.MOVE_ID)).Sum(x => x.MOVE_QTY);//料废数量
                itemMoveIds = S_item_moveQueryable.Where(c => c.EXTERNAL_MOVE_ID == item && materialReturnMove.Contains(c.MOVE_TYPE_SC)).Select(c => c.MOVE_ID).Distinct().ToList();
                decimal? hasReturnQty = relations.Where(c => itemMoveIds.Contains(c.MOVE_ID)).Sum(x => x.MOVE_QTY);//已退量
                var shippLedQty = s_detials.Where(c => requireMove.Contains(c.ORDER_TYPE_SC) && shipStatus.Contains(c.ORDER_STATUS_SC)).Sum(x => x.SHIPPED_QTY);//已发货量
                // Example: requireQty 100, useQty 60, industrial waste 5, material waste 3 gives
                // 100-60-5-3 = 32. With 10 already returned, MAX_CAN_RETURN_QTY becomes 22.
                var overShootQty = (requireQty - useQty) - industrialWasteQty - materialWasteQty;//余料=叫料-用量-工废-料废
                //工单信息
                queryRes.Add(
                new MaterialReturnQueryDTO
                {
                    WORK_ORDER_ID = item,
                    SKU_ID = s_detials.FirstOrDefault()?.SKU_ID,
                    SKU_NAME = s_detials.FirstOrDefault()?.SKU_NAME,
                    REQUIRE_QTY = requireQty,
                    SHIPED_QTY = shippLedQty,
                    OVERSHOOT_QTY = overShootQty,//余料
                    USE_QTY = useQty,//已领用量(工单用量+叫料)
                    INDUSTRIAL_WASTE_QTY = industrialWasteQty,//已报废量(工废)
                    MATERIAL_WASTE_QTY = materialWasteQty,//已报废量(料废)
                    HAS_RETURN_QTY = hasReturnQty,//已退量
                    //超额用量  已发货量-已领用量-工废-料废
                    EXCEED_USE_QTY = (shippLedQty - useQty) - industrialWasteQty - materialWasteQty,
                    //申报退量 默认值
                    RETURN_QTY = 0,
                    //最大退量=余料量-已退量
                    MAX_CAN_RETURN_QTY = overShootQty - hasReturnQty,
                    //退回库位 默认空
                    RETURN_LOC = string.Empty,
                    //默认加批次号
                    EXTERNAL_LOT = extLot
                });
            }
            return queryRes;
        }

        /// <summary>
        ///根据系统获取料工单余料退回单据类型
        /// </summary>
        /// <returns></returns>
        private List<sys_code_detail> GetGdOrderTypeDetail()
        {
            // Loads every GDOrderType code. GetOrderTypeBySysCode then searches this list in
            // memory instead of querying again.
            List<sys_code_detail> res = repo.GetByQuery<sys_code_detail>(c => c.SYS_CODE_TYPE == "GDOrderType", true, false);
            return res;
        }

        /// <summary>
        ///根据系统码获取单据类型系统码描述信息
        /// </summary>
        /// <param name="codes"></param>
        /// <returns></returns>
        private List<string> GetOrderTypeBySysCode(List<string> codes)
        {
            // Codes are matched on SYS_CODE_DESCR_CN. Each match's SYS_CODE_DESCR_CH is split on
            // commas with empty parts dropped, so one description can map to several order types.
            // If nothing matches, the result is an empty list, and the Contains checks against it
            // then exclude every record.
            List<string> orderTypes = new List<string>();
            foreach (var item in _codeDetails.Where(c => codes.Contains(c.SYS_CODE_DESCR_CN)))
            {
                if (!string.IsNullOrEmpty(item.SYS_CODE_DESCR_CH))
                {
                    var types = item.SYS_CODE_DESCR_CH.Split(",", StringSplitOptions.RemoveEmptyEntries).ToList();
                    orderTypes.AddRange(types);
                }
            }
            return orderTypes;
        }
    }
}
