/*
 * Turns a list of inventory rows into one shipping order per owner, with one detail line per row
 * that orders the row's whole available quantity. It can later allocate pick details for saved
 * order lines against those same rows. SetVinventory must run first: it sets Invs and InvDic and
 * builds the orders. GetProcessData then returns those orders. The overload that takes order
 * details matches each key group of lines to InvDic and hands both to the allocation processor.
 */
using Quantum.FrameWorkCore.EFEx.DynamicSearch;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor
{
    public class InvUnHoldGenerateShippingOrderDetailProcess : IGenerateBatchShippingOrderProcess
    {

        List<vinventory> Invs;
        /// <summary>
        /// Inventory rows keyed by the InvKeyFields composite key, so order details grouped by the
        /// same key line up with their stock.
        /// </summary>
        Dictionary<string, List<vinventory>> InvDic;
        OrderProcessor.AllocationProcessor _allocationProc;
        /// <summary>
        /// Filled only by BuildData. Each call to SetVinventory adds more orders here without
        /// clearing the earlier ones.
        /// </summary>
        List<ShippingOrderEditDTO> _shippingOrders;

        public InvUnHoldGenerateShippingOrderDetailProcess(OrderProcessor.AllocationProcessor allocationProc)
        {
            _allocationProc = allocationProc;
            _shippingOrders = new List<ShippingOrderEditDTO>();
        }

        public void SetVinventory(List<vinventory> invs)
        {
            Invs = invs;
            InvDic = Invs.GroupBy(n => n.GenerateUniqueKey(SCM.WMS7.DTO.Const.ModelMutilKeyFields.InvKeyFields))
                .ToDictionary(n => n.Key, n => n.ToList());
            BuildData();
        }

        private void BuildData()
        {
            // Groups on OWNER_ID alone, so every owner gets exactly one order, however many key
            // groups its rows span.
            var query = from invs in Invs
                        group invs by invs.OWNER_ID into g
                        select g;

            foreach (var group in query)
            {
                var orderDetails = group.Select(x =>
                {
                    var detail = new ShippingOrderDetailEditDTO();
                    detail.Extend<ShippingOrderDetailEditDTO, vinventory>(x);
                    // Original and ordered quantity both take the row's whole AVAILABLE_QTY; for
                    // example, a row with 12 available gives a detail ordering 12.
                    detail.ORIGINAL_QTY = detail.ORDER_QTY = x.AVAILABLE_QTY;
                    detail.EXTERNAL_ORDER_ID = x.LPN_UDF1;
                    return detail;
                }).ToList();

                // The header's external id joins every row's LPN_UDF1 with commas (rows with A and
                // B give "A,B"), while each detail keeps only its own row's value.
                _shippingOrders.Add(new ShippingOrderEditDTO()
                {
                    OWNER_ID = group.Key,
                    ORDER_TYPE_SC = "50",
                    EXTERNAL_ORDER_ID = string.Join(",", group.Select(x => x.LPN_UDF1)),
                    ShippingOrderDetailList = orderDetails
                });
            }
        }


        public List<ShippingOrderEditDTO> GetProcessData()
        {
            return _shippingOrders;
        }

        public List<ShippingPickDetailQueryDTO> GetProcessData(List<shipping_order_detail> orderDetails)
        {
            var result = new List<ShippingPickDetailQueryDTO>();
            var group = orderDetails.GroupBy(n => n.GenerateUniqueKey(SCM.WMS7.DTO.Const.ModelMutilKeyFields.InvKeyFields));
            foreach (var orderDetail in group)
            {
                // A key group throws when no inventory is loaded, when its key has no rows, or
                // when its rows' summed AVAILABLE_QTY is below its summed ORDER_QTY; for example,
                // 5 available against orders of 3 and 4 throws.
                if (InvDic.IsEmpty() || !InvDic.ContainsKey(orderDetail.Key)
                    || InvDic[orderDetail.Key].Sum(n => n.AVAILABLE_QTY) < orderDetail.Sum(n => n.ORDER_QTY))
                {
                    throw new BusinessException(C.R("库存有误"));
                }

                // The whole key group and its matching rows go to the allocation processor with
                // the group's total, where a null ORDER_QTY counts as 0. Picks from all groups are
                // concatenated.
                result.AddRange(_allocationProc.GenerateShippingPickDetails(orderDetail.ToList(),
                    InvDic[orderDetail.Key],
                    orderDetail.Sum(s => s.ORDER_QTY.GetValueOrDefault()),
                    false));
            }

            return result;

        }
    }
}
