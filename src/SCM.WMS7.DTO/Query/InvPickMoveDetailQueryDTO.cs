using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_inv_pick_move_detail row as the UI edits and lists it (registered against v_inv_pick_move_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class InvPickMoveDetailQueryDTO
    {
    }
}
