/*
 * Base decorator. SetDecorated links the wrapped generator and copies its template, customers and
 * order-detail map. Generate runs the wrapped Generate first and passes its lines to Decorator.
 * Line ids and the order-id map are forwarded inward, so the whole chain shares the innermost
 * counter and cache.
 */
using Quantum.Applications;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Model.Context;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.IService;
using System.Collections.Generic;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy.Store.Generate
{
    /// <summary>
    /// 装饰原子组件
    /// </summary>
    public abstract class ShippingWaveStockupGenerateDecorator : ShippingWaveStockupGenerateAbstract
    {
        protected ShippingWaveStockupGenerateAbstract decoratedGenerate;

        public ShippingWaveStockupGenerateDecorator(IWmsWorkContext unity) : base(unity)
        {
        }

        protected virtual List<shipping_stockup_detail> Decorator(List<shipping_stockup_detail> details)
        {
            return details;
        }

        /// <summary>
        /// Must run before Generate or the forwarded members, which otherwise hit a null
        /// decoratedGenerate; the values are copied once, so later changes on the wrapped generator
        /// are not seen.
        /// </summary>
        public void SetDecorated(ShippingWaveStockupGenerateAbstract decoratedGenerate)
        {
            this.decoratedGenerate = decoratedGenerate;
            this.Template = decoratedGenerate.Template;
            this.Customers = decoratedGenerate.Customers;
            this.CustomerOrderDetailMap = decoratedGenerate.CustomerOrderDetailMap;
        }

        public override Dictionary<string, List<string>> CustomerOrderIdMap
        {
            get
            {
                return decoratedGenerate.CustomerOrderIdMap;
            }
        }

        public override List<shipping_stockup_detail> Generate()
        {
            List<shipping_stockup_detail> details = decoratedGenerate.Generate();
            return Decorator(details);
        }

        public override decimal GetLineMaxLineId(shipping_stockup_detail stockup)
        {
            return decoratedGenerate.GetLineMaxLineId(stockup);
        }

        protected bool IsPartAllPick
        {
            get
            {
                // Needs both the template flag "Y" and a non-empty CARTON_ID.
                return Template.IS_PART_ALL_PICK == FlagEnum.Y.ToString() && !string.IsNullOrEmpty(Template.CARTON_ID);
            }
        }
    }
}
