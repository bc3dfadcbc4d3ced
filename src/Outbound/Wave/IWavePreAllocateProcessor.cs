namespace SCM.WMS7.Service.Outbound.Wave
{
    public interface IWavePreAllocateProcessor
    {
    }
}
