using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_receipt_outlier_match row as the UI edits and lists it (registered against v_receipt_outlier_match with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VReceiptOutlierMatchQueryDTO
    {
    }
}
