using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Other
{
    /// <summary>An order with its lines' udfs, picks and history, built by hand by ShippingDTOOperationLimitProcessor.GetData for the operation-limit checks; not a shipping_operation row: nothing maps or fills it.</summary>
    public class ShippingOperationDTO
    {
        public string OWNER_ID { get; set; }
        public List<global::SCM.WMS7.DTO.Query.ShippingDetailHistoryQueryDTO> SHIPPING_DETAIL_HISTORY { get; set; }
        public List<global::SCM.WMS7.DTO.Edit.ShippingOrderDetailUdfEditDTO> SHIPPING_DETAIL_UDF { get; set; }
        public ShippingOrderEditDTO SHIPPING_ORDER { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public List<global::SCM.WMS7.DTO.Query.ShippingPickDetailQueryDTO> SHIPPING_PICK_DETAIL { get; set; }
    }
}
