/*
 * Runs stock-up for all orders in the current shipping wave as one batch and turns the first
 * failed result into a BusinessException, with services and the warehouse config query taken from
 * the work context.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using SCM.RoleManage.DTO;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Outbound;
using System.Collections.Generic;
using System.Linq;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupModeStrategy
{
    public class ShippingWaveOrderStockupStrategyOld : IShippingWaveStockupModeStrategy
    {
        Quantum.Framework.IWmsWorkContext unity;

        public ShippingWaveOrderStockupStrategyOld(Quantum.Framework.IWmsWorkContext unity)
        {
            this.unity = unity;
        }

        public List<SyncResult> FailResults
        {
            get { return null; }
        }

        public void Stockup()
        {
            var waveStockUpService = unity.Resolve<WaveStockupService>();

            var shippingWaveService = unity.Resolve<ShippingWaveService>();

            var outboundInfoService = unity.Resolve<OutboundInfoService>();
            var queryDto = unity.Resolve<WHConfigQueryDTO>();
            // Distinct sends each order once even when several wave details share it, so details
            // for orders A, A, B give the list A, B.
            var shippingOrderIDs = shippingWaveService.AllDetails.Select(s => s.SHIPPING_ORDER_ID).Distinct().ToList();

            // Only the first result with IS_OK "N" is thrown, and any later failures are not
            // reported.
            var fail = outboundInfoService.AutoStockup(string.Join(",", shippingOrderIDs), queryDto).FirstOrDefault(n => n.IS_OK == "N");
            if (fail != null)
            {
                throw new BusinessException(fail.ERROR_MSG, fail.ERROR_MSG_CODE);
            }
        }
    }
}
