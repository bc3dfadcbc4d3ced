namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// Receipt detail list rows (linked to itself in RegisterOraModel; no use shows its columns).
    /// </summary>
    public class VReceiptDetailForListQueryDTO
    {
    }
}
