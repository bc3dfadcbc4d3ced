using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_abc_inv_loc_diff_detail row as the UI edits and lists it (registered against v_abc_inv_loc_diff_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ABCInvLocDiffDetailQueryDTO
    {
        public string LOC { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
    }
}
