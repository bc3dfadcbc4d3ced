namespace SCM.Contract.WMS7.IService.Info.Outbounds
{
    /// <summary>
    /// The load order service as the suite's contract names it (implemented by SCM.WMS7.Service.LoadOrderService).
    /// </summary>
    public interface ILoadOrderService
    {
    }
}
