/*
 * Builds the pick list for one wave from the stockup detail rows that are designated to the
 * logged-in user. The rows are grouped by shipping order, produce date, location and SKU, with
 * quantities summed per group. A picking status and a sort rank are derived by comparing the
 * stockup quantity with the picked quantity. Rows come back only when the wave's shipping orders
 * have exactly one owner. Each row then gets the logical pick location of its LOC, and open or
 * partly picked rows are ordered by that value ahead of the rest.
 */
using System.Collections.Generic;
using System.Linq;
using Quantum.FrameWorkCore.BaseClass.Service;
using SCM.WMS7.Service.Common.ApplicationService;

namespace SCM.WMS7.Service.CustomsDeclaration.SolnoRen
{
    /// <summary>
    /// Solnoren项目拓展功能业务层
    /// </summary>
    public partial class SolnoRenExpandService : BaseService, IAppService
    {
        /// <summary>
        /// 获取正向出库单拣货信息
        /// </summary>
          /// <param name="waveid"></param>
          /// <returns></returns>
        public List<DTO.Query.PickDetailDTO> StockupPickDetail(string waveid)
        {
            var spdRep = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.shipping_pick_detail>>();
            var stRep = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.shipping_transport>>();
            var customerRep = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.customer>>();
            var stockupDetailRep = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepository<Model.Models.shipping_stockup_detail>>();
            var crotRep = unity.Resolve<Quantum.FrameWorkCore.EFEx.CrudRepositoryBase>();
            List<DTO.Query.PickDetailDTO> pickDetail = new List<DTO.Query.PickDetailDTO>();

            // Only rows of this wave with IS_DESIGNATE "Y" and DESIGNATE_BY equal to the current
            // user are read, and every later query is keyed on their order and customer ids.
            List<Model.Models.shipping_stockup_detail> stockup_details = stockupDetailRep.GetQueryableByQuery(o => o.WAVE_ID == waveid && o.DESIGNATE_BY == LoginUser.UserID && o.IS_DESIGNATE == "Y").ToList();
            List<string> customerIds = stockup_details.Select(o => o.CUSTOMER_ID).Distinct().ToList();
            List<string> shippingOrderIds = stockup_details.Select(o => o.SHIPPING_ORDER_ID).Distinct().ToList();
            List<Model.Models.customer> customers = customerRep.GetQueryableByQuery(o => customerIds.Contains(o.CUSTOMER_ID) && o.IS_ACTIVE =="Y").ToList();
            List<Model.Models.shipping_pick_detail> pick_details = spdRep.GetQueryableByQuery(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)).ToList();
            var shippingOrders = repo.GetQueryableByQuery<Model.Models.shipping_order>(o => shippingOrderIds.Contains(o.SHIPPING_ORDER_ID)).ToList();

            // If the orders span several owners, or no shipping order is found at all (zero
            // distinct owners), an empty list is returned.
            if (shippingOrders.Select(n => n.OWNER_ID).Distinct().Count() != 1)
                return pickDetail;

            List<DTO.Query.ShippingOrderQueryDTO> shippingOrderInfos=DTO.AutoMapper.Map<List<Model.Models.shipping_order>,List<DTO.Query.ShippingOrderQueryDTO>>(shippingOrders, true);
           if (stockup_details.Any())
            {
                // For example, two rows with the same order, produce date, location and SKU and
                // stockup quantities 5 and 3 become one entry whose STOCK_PICK_QTY is 8.
                var group_stockup_details = stockup_details.GroupBy(o => new
                {
                    o.SHIPPING_ORDER_ID,
                    o.PRODUCE_DATE,
                    o.LOC,
                    o.SKU_ID
                }).ToDictionary(g => g.Key, g => g);

                if (stockup_details.Any())
                {
                    foreach (var item in group_stockup_details)
                    {
                        // First throws InvalidOperationException if no shipping order was loaded
                        // for the group's order id.
                        var shippingOrder = shippingOrderInfos.First(n => n.SHIPPING_ORDER_ID == item.Key.SHIPPING_ORDER_ID);
                        var customerid =stockup_details.FirstOrDefault(o=>o.SHIPPING_ORDER_ID == shippingOrder.SHIPPING_ORDER_ID)?.CUSTOMER_ID;
                        // SKU_NAME comes from the first stockup row with the same SKU, in any
                        // order of the wave. PICKED_DATE takes the group's produce date.
                        var pickdetail = new DTO.Query.PickDetailDTO()
                        {
                            SHIPPING_ORDER_ID = shippingOrder.SHIPPING_ORDER_ID,  //出库单号
                            EXTERNAL_ORDER_ID = shippingOrder.EXTERNAL_ORDER_ID,//总云单号
                            STOCK_PICK_QTY = item.Value.Sum(n => n.STOCKUP_QTY), //备货数量
                            PICKED_DATE = item.Key.PRODUCE_DATE,//拣货日期
                            ACTUAL_PICK_QTY = item.Value.Sum(n => n.PICKED_QTY),//实拣数量
                            LOC = item.Key.LOC,//货位号
                            SKU_ID = item.Key.SKU_ID,//商品条码
                            SKU_NAME = stockup_details.FirstOrDefault(o => o.SKU_ID == item.Key.SKU_ID)?.SKU_NAME,//商品名称
                        };
                        // The status uses the group sums. For example, stockup 8 and picked 3
                        // gives partial picking, which GetSorting ranks 1.
                        pickdetail.ORDER_STATUS_SC = GetStockTaskOrderSc(pickdetail.STOCK_PICK_QTY, pickdetail.ACTUAL_PICK_QTY); //拣货状态
                        pickdetail.SORTING = GetSorting(pickdetail.ORDER_STATUS_SC);
                        pickDetail.Add(pickdetail);
                    }
                }
            }
            var finalPickList = new List<DTO.Query.PickDetailDTO>();
            if (pickDetail.Any())
            {
                List<string> locs = pickDetail.Select(s => s.LOC).Distinct().ToList();
                // Locations are fetched in one query for the distinct LOC values. A LOC with no
                // location record leaves PK_LOGICAL_LOC null.
                var locDatas = crotRep.GetByQuery<Model.Models.location>(q => locs.Contains(q.LOC), true, true);
                pickDetail.ForEach(f =>
                {
                    f.PK_LOGICAL_LOC = locDatas.FirstOrDefault(f1 => f1.LOC == f.LOC)?.PK_LOGICAL_LOC;
                });

                // Ranks 1 and 2 are ordered only by PK_LOGICAL_LOC, so partial and open rows
                // interleave, with null values first. Rank 3 rows (complete or abnormal) follow in
                // grouping order.
                finalPickList.AddRange(pickDetail.Where(w => new List<int> { 1, 2 }.Contains(w.SORTING)).OrderBy(o => o.PK_LOGICAL_LOC));
                finalPickList.AddRange(pickDetail.Where(w => w.SORTING == 3));
            }

            return finalPickList;
        }
        /// <summary>
        /// 拣货排序
        /// </summary>
        /// <param name="orderStatusSc"></param>
        /// <returns></returns>
        private int GetSorting(string orderStatusSc)
        {
            // Open maps to 2 and partial picking to 1. Any other status, complete or abnormal,
            // maps to 3.
            return orderStatusSc == "开放" ? 2 : (orderStatusSc == "部分拣货" ? 1 : 3);
        }
        /// <summary>
        /// 获取出库任务状态
        /// </summary>
        /// <param name="stockupQty">备货数量</param>
        /// <param name="actualyPickQyt">实拣数量</param>
        /// <returns></returns>
        private string GetStockTaskOrderSc(decimal? stockupQty, decimal? actualyPickQyt)
        {
            // Equality is tested first, so 0 stocked with 0 picked, or both null, counts as
            // complete. A picked quantity of 0 is open otherwise. Picked below stockup is partial.
            // Picked above stockup, or a null picked quantity, ends as abnormal.
            if (stockupQty == actualyPickQyt)
                return "拣货完成";
            else if (actualyPickQyt == 0)
                return "开放";
            else if (actualyPickQyt < stockupQty && actualyPickQyt != 0)
                return "部分拣货";
            else
                return "异常";
        }
    }
}
