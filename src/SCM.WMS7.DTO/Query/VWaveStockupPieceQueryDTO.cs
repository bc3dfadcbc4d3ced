using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The v_wave_stockup_piece row as the UI edits and lists it (registered against v_wave_stockup_piece with AddModelDto in RegisterOraModel).
    /// </summary>
    public class VWaveStockupPieceQueryDTO
    {
    }
}
