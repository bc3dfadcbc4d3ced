namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// Inventory by case rows (linked to itself in RegisterOraModel; no use shows its columns).
    /// </summary>
    public class VInventoryCaseQueryDTO
    {
    }
}
