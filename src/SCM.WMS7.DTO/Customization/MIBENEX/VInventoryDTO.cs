namespace SCM.WMS7.DTO.Customization.MIBENEX
{
    /// <summary>
    /// MIBENEX's inventory rows (linked to itself in RegisterOraModel; no use shows its columns).
    /// </summary>
    public class VInventoryDTO
    {
    }
}
