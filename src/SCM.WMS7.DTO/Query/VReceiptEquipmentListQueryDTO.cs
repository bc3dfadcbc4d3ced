using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_receipt_equipment_list row as the UI edits and lists it (registered against v_receipt_equipment_list with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VReceiptEquipmentListQueryDTO
    {
    }
}
