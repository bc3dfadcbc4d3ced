/*
 * Lets a type receive a wave id through a setter method.
 */
namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.WaveTemplate
{
    public interface IHasWaveId
    {
        void SetWaveId(string waveId);
    }
}
