/*
 * Creates a shipping order from a receipt, optionally from a supplied ShippingOrderEditDTO. It
 * also deletes shipping orders by a key list, returning SyncResult entries. Options are set
 * through a separate call.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.Service.Common.DataStroage;

namespace SCM.WMS7.Service.Common.Processor.InboundToOuntBound
{
    public interface IInboundToOuntBoundProcessor: IHasReceiptRelatedData
    {
        void SetOptions(InboundToOuntBoundOptions options);

        string CreateShippingOrder(string receiptId, ShippingOrderEditDTO shippingOrderDTO = null);

        List<SyncResult> DeleteShippingOrder(string receiptId, List<string> listKey);

    }
}
