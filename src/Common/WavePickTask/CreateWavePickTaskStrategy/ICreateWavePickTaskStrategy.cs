/*
 * Declares wave pick task creation as one parameterless call.
 */
namespace SCM.WMS7.Service.Common.WavePickTask.CreateWavePickTaskStrategy
{
    public interface ICreateWavePickTaskStrategy
    {
        void CreateWavePickTask();
    }
}
