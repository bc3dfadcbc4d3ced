using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_shipping_detail_list_batch_stockup row as the UI edits and lists it (registered against v_shipping_detail_list_batch_stockup with AddModelDto in RegisterOraModel).
    /// </summary>
    public class BatchManuaStockupShippingOrderDetailQueryDTO
    {
    }
}
