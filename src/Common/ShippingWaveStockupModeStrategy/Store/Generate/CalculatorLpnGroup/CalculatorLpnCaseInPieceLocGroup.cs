/*
 * Groups case-mode stock-up details that sit on piece-pick locations by customer, and then sizes a
 * container for each customer group. Init copies the customer list and the customer-to-order-id
 * map from the decorator. GroupData uses them to build one group per customer that has matching
 * details. GeneratePalletArrange sizes each group's container from a capacity generator when one
 * exists, and otherwise from that customer's pallet limits.
 */
using SCM.WMS7.Service.CustomsDeclaration.Solvetra;
using System.Collections.Generic;
using System.Linq;
using SCM.WMS7.Model.Models;
using System.Net.Http;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using System;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate.CalculatorLpnGroup
{
    /// <summary>
    /// 计算容器包分组
    /// 整件分拣到拣货位
    /// 先按商品来进行分组，再赋值容器包信息
    /// </summary>
    public class CalculatorLpnCaseInPieceLocGroup : CalculatorLpnGroupByDataGroupAbstrator
    {
        public CalculatorLpnCaseInPieceLocGroup(IWmsWorkContext unity) : base(unity)
        {
        }

        /// <summary>
        /// Copied from the decorator in Init, and GroupData needs it to be non-empty.
        /// </summary>
        private List<customer> customers;

        private Dictionary<string, List<string>> customOrderIdMap;

        public override void Init(ShippingStockupCalculatorLpnDecorator calculatorLpnDecorator)
        {
            base.Init(calculatorLpnDecorator);
            customers = calculatorLpnDecorator.Customers;
            customOrderIdMap = calculatorLpnDecorator.CustomerOrderIdMap;

        }
        protected override Dictionary<object, List<shipping_stockup_detail>> GroupData(List<shipping_stockup_detail> processDetails)
        {
            // An empty list or map throws just like null, so at least one customer and one mapping
            // must be supplied.
            if (customers == null || customers.Count == 0)
            {
                throw new ArgumentNullException("Customers", C.R("ShippingWaveStockupModeStrategy_Store_000005"));
            }
            if (customOrderIdMap == null || customOrderIdMap.Count == 0)
            {
                throw new ArgumentNullException("customOrderIdMap", C.R("ShippingWaveStockupModeStrategy_Store_000006"));
            }
            Dictionary<object, List<shipping_stockup_detail>> result = new Dictionary<object, List<shipping_stockup_detail>>();

            List<string> shippingOrderIds = null;


            // Groups follow the order of the customer list. A customer with no mapping or no
            // matching details gets no group, and a detail whose order id is mapped under two
            // customers goes into both groups.
            foreach (customer ctmer in customers)
            {
                if (customOrderIdMap.ContainsKey(ctmer.CUSTOMER_ID))
                {
                    shippingOrderIds = customOrderIdMap[ctmer.CUSTOMER_ID];
                    var itemList = processDetails.Where(n => shippingOrderIds.Contains(n.SHIPPING_ORDER_ID)).ToList();
                    if (itemList.Count != 0)
                    {
                        // The anonymous key carries the Customer member that GeneratePalletArrange
                        // reads back through DateGroupKey.
                        result.Add(new { Customer = ctmer }, itemList);
                    }
                }



            }

            return result;

        }

        protected override bool IsCurrentGroup(shipping_stockup_detail detail)
        {
            // The location must be registered before GetLocation can return it.
            LocData.Register(detail.LOC);
            var location = LocData.GetLocation();
            // A null or empty STOCKUP_MODE counts as CASE, but the location's LOC_USAGE_SC must
            // also be "PieceLoc".
            return (string.IsNullOrEmpty(detail.STOCKUP_MODE) || detail.STOCKUP_MODE == nameof(ShippingStockupMode.CASE)) && location.LOC_USAGE_SC == "PieceLoc";
        }

        protected override PalletArrange GeneratePalletArrange(string pkLogical)
        {
            var result = base.GeneratePalletArrange(pkLogical);

            // A configured capacity generator takes priority over the customer's own pallet
            // limits.
            if (TotalCapacityGenerate != null)
            {
                result.TotalCapacity = TotalCapacityGenerate.Generate(DateGroupKey.Customer.CUSTOMER_ID, pkLogical);
            }
            else
            {
                result.TotalCapacity.Weight = DateGroupKey.Customer.PALLET_WEIGHT_LIMIT;
                result.TotalCapacity.Volume = DateGroupKey.Customer.PALLET_VOLUME_LIMIT;

                ContainerSetPalletArrange(result);
                
            }

            // Single-item placement is allowed only when the template's IS_CASE_SPLIT is "Y".
            result.AllowPutInSingle = Template.IS_CASE_SPLIT == YesOrNo.Y.ToString();

            return result;

        }
    }


}
