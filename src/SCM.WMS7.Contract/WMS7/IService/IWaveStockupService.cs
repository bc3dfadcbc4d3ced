namespace SCM.WMS7.Contract.WMS7.IService
{
    /// <summary>
    /// The wave stockup service as the contract names it (implemented by SCM.WMS7.Service.WaveStockupService).
    /// </summary>
    public interface IWaveStockupService
    {
    }
}
