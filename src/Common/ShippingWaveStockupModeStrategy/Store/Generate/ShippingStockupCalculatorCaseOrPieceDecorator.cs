/*
 * Decides, when the template enables stockup splitting, whether each customer's undecided details
 * are picked as cases or pieces. Details at storage locations become CASE outright. Other details
 * are split by the case pack size into a CASE line for whole cases and a PIECE line for the
 * remainder. New piece lines are appended at the end.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate
{
    /// <summary>
    ///     发运标准化计算
    ///     整件存储类型判定装饰器
    /// </summary>
    public class ShippingStockupCalculatorCaseOrPieceDecorator : ShippingWaveStockupGenerateDecorator
    {
        public ShippingStockupCalculatorCaseOrPieceDecorator(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        ///     验证
        /// </summary>
        private bool IsValid => Template.IS_STOCKUP_SPLIT == "Y";

        /// <summary>
        ///     重写
        /// </summary>
        protected override List<shipping_stockup_detail> Decorator(List<shipping_stockup_detail> details)
        {
            if (!IsValid)
            {
                return details;
            }
            var q = new List<shipping_stockup_detail>();
            foreach (var customer in Customers)
            {
                // Customers without shipping orders in the map are skipped. Only details with no
                // STOCKUP_MODE yet are considered, so details that already have a mode are left
                // alone.
                if (!CustomerOrderIdMap.ContainsKey(customer.CUSTOMER_ID))
                {
                    continue;
                }
                var shippingOrderIds = CustomerOrderIdMap[customer.CUSTOMER_ID];
                var customerDetails =
                    details.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID) && string.IsNullOrEmpty(n.STOCKUP_MODE)).ToList();
                if (customerDetails.Count == 0)
                {
                    continue;
                }
                foreach (var detail in customerDetails)
                {
                    LocData.Register(detail.LOC);
                    // Storage-location details are taken whole as cases without checking the pack
                    // size.
                    if (LocData.GetLocation().LOC_USAGE_SC == "StorageLoc")
                    {
                        detail.STOCKUP_MODE = "CASE";
                        detail.CARTON_ID = Template.CARTON_ID;
                        continue;
                    }
                    SkuPackService.Init(detail.PACK_ID);
                    // Without a case pack, the divisor is 1, so whole quantities leave no
                    // remainder and stay CASE.
                    decimal packQty = SkuPackService.CasePack != null ? SkuPackService.CasePack.PACK_QTY.GetValueOrDefault() : 1;
                    decimal qty = detail.STOCKUP_QTY.GetValueOrDefault() % packQty;
                    var rule = OwnerData.GetSkuRule(detail.SKU_OWNER_ID, detail.SKU_ID);
                    // Bulk goods, or details with no remainder, stay whole as CASE.
                    if (qty > 0 && rule?.IS_BULK_GOODS != "Y")
                    {
                        // Example with a case pack of 12: a quantity of 7 leaves remainder 7 and
                        // becomes PIECE. A quantity of 25 keeps 24 as CASE and gets a new PIECE
                        // line of 1 with the next line id.
                        if (detail.STOCKUP_QTY == qty)
                        {
                            detail.STOCKUP_MODE = "PIECE";
                        }
                        else
                        {
                            shipping_stockup_detail temp_detail = WmsAutoMapper.Mapper.Map<shipping_stockup_detail, shipping_stockup_detail>(detail);
                            detail.STOCKUP_QTY = detail.STOCKUP_QTY - qty;
                            detail.STOCKUP_MODE = "CASE";
                            temp_detail.STOCKUP_QTY = qty;
                            temp_detail.LINE_ID = GetLineMaxLineId(detail);
                            temp_detail.STOCKUP_MODE = "PIECE";
                            temp_detail.CARTON_ID = Template.CARTON_ID;
                            q.Add(temp_detail);
                        }
                    }
                    else
                    {
                        detail.STOCKUP_MODE = "CASE";
                    }
                    // Every detail handled here gets the template carton, including split
                    // originals. The PIECE copy gets it explicitly as well.
                    detail.CARTON_ID = Template.CARTON_ID;
                }
            }
            if (q.Count > 0)
            {
                details.AddRange(q);
            }
            return details;
        }
    }
}
