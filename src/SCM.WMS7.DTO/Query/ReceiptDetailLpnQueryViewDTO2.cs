using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The receipt_detail_lpn_view row as the UI edits and lists it (registered against receipt_detail_lpn_view with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ReceiptDetailLpnQueryViewDTO2
    {
    }
}
