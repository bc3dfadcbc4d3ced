/*
 * Overrides the lookup of pick details for a serial history row. It takes picks from
 * v_shipping_pick_list for the same order and SKU whose order is part reviewed or reviewed and
 * whose lot values equal the history's. It then returns the shipping_pick_detail rows for those
 * pick ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using SCM.WMS7.Model.Models;
using SCM.WMS7.DTO.Edit;
using Quantum.Framework;
using SCM.WMS7.DTO.Enum;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Service.Common.Processor.Serial;

namespace SCM.WMS7.Service.CustomsDeclaration
{
    public class SerialCancelReviewService : ShippingSerialService
    {
        public SerialCancelReviewService(IWmsWorkContext unity) : base(unity) { }
        public override IEnumerable<shipping_pick_detail> GetPickDetailBySerialHistory(shipping_serial_detail_history history)
        {
            // Picks count only when their order is in one of these two review statuses.
            List<int> statusList = new List<int>() { OrderStatus.PartReviewed, OrderStatus.Reviewed };
            // The lot attributes are matched position for position: pick LOT_ATTR05 is compared with
            // history LOT_ATTR05, and pick LOT_ATTR06 with history LOT_ATTR06.
            var pickIds = _crud.GetByQuery<v_shipping_pick_list>(s => s.SHIPPING_ORDER_ID == history.SHIPPING_ORDER_ID
                    && s.SKU_ID == history.SKU_ID && statusList.Contains(s.ORDER_STATUS_SC)
                    && s.EXTERNAL_LOT == history.EXTERNAL_LOT && s.PRODUCE_DATE == history.PRODUCE_DATE && s.LOT_ATTR05 == history.LOT_ATTR05
                    && s.LOT_ATTR06 == history.LOT_ATTR06).Select(x => x.PICK_ID).ToList();
            // When no pick id matched, this returns an empty sequence; otherwise the rows come
            // sorted by ORDER_LINE_ID.
            return _crud.GetByQuery<SCM.WMS7.Model.Models.shipping_pick_detail>(s => pickIds.Contains(s.PICK_ID)).OrderBy(a => a.ORDER_LINE_ID);
        }
    }

}
