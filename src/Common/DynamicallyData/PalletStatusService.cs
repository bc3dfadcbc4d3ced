namespace SCM.WMS7.Service.Common.DynamicallyData
{
    /// <summary>
    /// Produces the status data of the pallets of a shipping container.
    /// </summary>
    public class PalletStatusService
    {
    }
}
