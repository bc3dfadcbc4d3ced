namespace SCM.WMS7.Service.Outbound
{
    /// <summary>
    /// Helpers of the outbound services (resolved from the work context).
    /// </summary>
    public class OutboundUtility
    {
    }
}
