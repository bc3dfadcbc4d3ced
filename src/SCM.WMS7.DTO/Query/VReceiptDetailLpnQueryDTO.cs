using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_receipt_detail_lpn row as the UI edits and lists it (registered against v_receipt_detail_lpn with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VReceiptDetailLpnQueryDTO
    {
    }
}
