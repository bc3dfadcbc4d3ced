namespace SCM.WMS7.Service.Outbound.Wave
{
    /// <summary>A wave pre-allocation processor (WaveDistributeAbstratorProcessor.Exceute runs it for a wave).</summary>
    public interface IWavePreAllocateProcessor
    {
        void Exceute(string waveId);
    }
}
