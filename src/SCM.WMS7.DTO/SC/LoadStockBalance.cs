namespace SCM.WMS7.DTO.SC
{
    /// <summary>
    /// Declares LoadStockBalance with no members, so an instance carries no data.
    /// </summary>
    public class LoadStockBalance
    {
    }
}
