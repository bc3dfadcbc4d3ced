/*
 * Closes chosen shipping order lines as an extra step after picking. InitCloseLineIds must supply
 * the line ids before Exceute runs. Exceute does nothing when either the picks or the ids are
 * empty.
 */
using Quantum.Framework;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.ApplicationService;
using SCM.WMS7.Service.Common.Processor;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.CustomsDeclaration.Prilalix
{
    /// <summary>
    /// 拣货完成结束订单
    /// </summary>
    public class CloseOrderDetailAdditionProcess : IPickAdditionProcess, IDataProcessor<shipping_pick_detail>
    {
        private IWmsWorkContext unity;

        /// <summary>
        /// 要结束单据的
        /// </summary>
        private List<decimal> closeLineIds;

        public CloseOrderDetailAdditionProcess(IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public Dictionary<shipping_pick_detail, decimal> Data { get; set; }

        public void InitCloseLineIds(List<decimal> lineIds)
        {
            closeLineIds = lineIds;
        }

        public void Exceute(List<shipping_pick_detail> data)
        {
            if(data==null||!data.Any())
                return;
            if (closeLineIds == null || !closeLineIds.Any())
                return;
            // Only the first pick's SHIPPING_ORDER_ID is used, so every line id is closed on that
            // one order.
            var pick = data.First();
            var shippingService = unity.Resolve<ShippingService>();
            // The service's own commit is switched off before the close runs.
            shippingService.SetIsCommit(false);
            var result = shippingService.CloseDetail(pick.SHIPPING_ORDER_ID, string.Join(",", closeLineIds));
            // The first result marked "N" supplies the error message; a null or all-successful
            // result passes.
            if (result != null && result.Any(a => a.IS_OK == "N"))
                throw new BusinessException(result.FirstOrDefault(p => p.IS_OK == "N")?.ERROR_MSG);
        }

        public void SetSplitPickedIds(Dictionary<string, string> splitPickIds)
        {
            throw new NotSupportedException();
        }
    }
}
