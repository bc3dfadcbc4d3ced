using System;
using System.Collections.Generic;
using Quantum.Framework;

namespace SCM.WMS7.Service.Outbound
{
    public partial class OutboundCommonMethod
    {
        /// <summary>
        /// Writes the shipped orders back to the order system after shipping (OutboundInfoService.45, in a task of
        /// its own). Nothing in the tree shows that system's call or message, so a call refuses; the shipping is
        /// committed before it.
        /// </summary>
        public void ShippingOrderRetransmission(IWmsWorkContext unity, List<string> orderIds, string operatorId, string messageType)
        {
            throw new NotSupportedException("OutboundCommonMethod.ShippingOrderRetransmission is not in this tree.");
        }

        /// <summary>The version-4 form of the same write-back; not in the tree either, so a call refuses.</summary>
        public void ShippingOrderRetransmission_V4(IWmsWorkContext unity, List<string> orderIds, List<SCM.WMS7.DTO.Other.OrderDetailActionOrder> orders)
        {
            throw new NotSupportedException("OutboundCommonMethod.ShippingOrderRetransmission_V4 is not in this tree.");
        }
    }
}
