/*
 * Adds wave-template members to the simulation types. The result gains a wave id setter and
 * statistics, and the process gains options, a wave id and CollectComplete.
 */
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.WaveTemplate;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    public interface IWaveTemplateSimulateResult : ISimulateResult
    {
        void SetWaveId(string waveId);
        
        object GetStatistical();
    }

    public interface IWaveTemplateSimulateResultProcess : ISimulateResultProcess, IHasWaveId, IHasDataCollect
    {
        void SetOptions(WaveTemplateSimulateResultOptions options);

        void CollectComplete();
    }
}
