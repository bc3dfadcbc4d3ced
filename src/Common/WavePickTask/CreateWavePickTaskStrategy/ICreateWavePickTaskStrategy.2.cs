/*
 * Strategy with one parameterless call that creates wave pick tasks.
 */
namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy
{
    public interface ICreateWavePickTaskStrategy
    {
        void CreateWavePickTask();
    }
}
