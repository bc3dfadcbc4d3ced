/*
 * Ships pick details through the standard shipping processor, and moves stock out of picks that
 * are not yet at the target location. The first class runs the ShippingProcessor over the shipping
 * order cache for the picks' order. The second class filters picks before handing them to the
 * inherited inventory-move step.
 */
using Quantum.Framework;
using SCM.WMS7.DTO;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.EFEx;
using SCM.WMS7.Service.Common.Processor.OrderProcessor;
using SCM.WMS7.Service.Shipping;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.Processor.AdditionalProcess
{
    /// <summary>
    /// 通过Pick单发货
    /// </summary>
    public class ShippingByPicksAdditionalProcess : IDataProcessor<shipping_pick_detail>
    {
        private OrderProcessor.ShippingProcessor _shippingProc;

        /// <summary>
        /// Made by the container (SolnoRenExpandService resolves it): the shipping processor over the request's
        /// shipping order cache.
        /// </summary>
        public ShippingByPicksAdditionalProcess(IWmsWorkContext unity)
        {
            // The processor is bound once to the cache, and every Exceute on this instance reuses
            // that binding.
            _shippingProc = unity.Resolve<OrderProcessor.ShippingProcessor>();
            _shippingProc.SetRelatedData(unity.Resolve<CacheShippingOrderRelatedData>());
        }

        public void Exceute(List<shipping_pick_detail> data)
        {
            if (data.IsEmpty())
            {
                return;
            }
            _shippingProc.SetProcessData(data);
            // The first pick's SHIPPING_ORDER_ID is used for the whole batch, so all picks are
            // treated as belonging to that order.
            _shippingProc.Exceute(data.FirstOrDefault().SHIPPING_ORDER_ID);
        }
    }

    /// <summary>
    /// 发货订单：自动生成内部调拨，强制拣货目标库位为baseLoc.
    /// </summary>
    public class ShippingOrderCanPickInvMovePickAdditionalProcess : InvMovePickAdditionalProcess
    {
        public ShippingOrderCanPickInvMovePickAdditionalProcess(Service.Inv.IInvMoveConfirmService invMoveService, CacheLotData lotData, IWmsWorkContext unity) : base(invMoveService, lotData, unity)
        {
        }

        public override void Exceute(List<shipping_pick_detail> data)
        {
            // Picks already at toLoc need no move and are left out. If none remain, the base move
            // is not run.
            var invData = data.Where(w => w.LOC != toLoc).ToList();
            if (invData.IsEmpty())
            {
                return;
            }
            base.Exceute(invData);
        }
    }
}
