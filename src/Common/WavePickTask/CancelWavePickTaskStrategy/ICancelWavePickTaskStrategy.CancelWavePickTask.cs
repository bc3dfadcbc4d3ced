/*
 * Strategy with one parameterless call that cancels wave pick tasks.
 */
namespace SCM.WMS7.Service.Common.WavePickTask.CancelWavePickTaskStrategy
{
    public interface ICancelWavePickTaskStrategy
    {
        void CancelWavePickTask();
    }
}
