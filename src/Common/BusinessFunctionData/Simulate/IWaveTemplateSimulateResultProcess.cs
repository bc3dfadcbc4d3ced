/*
 * Wave-template result calculation that joins calculation, injection of the collect factory and
 * the wave id, and adds an options setter and a collect-complete signal.
 */
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.WaveTemplate;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    public interface IWaveTemplateSimulateResultProcess : ISimulateResultProcess, IHasDataCollect, IHasWaveId
    {
        void SetOptions(WaveTemplateSimulateResultOptions options);
        void CollectComplete();
    }
}
