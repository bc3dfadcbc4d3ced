namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The QC result UDF edit shape (linked to itself in RegisterOraModel; no use shows its columns).
    /// </summary>
    public class QcResultUdfEditDTO
    {
    }
}
