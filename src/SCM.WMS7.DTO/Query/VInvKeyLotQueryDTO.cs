using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The vinv_key_lot row as the UI edits and lists it (registered against vinv_key_lot with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VInvKeyLotQueryDTO
    {
    }
}
