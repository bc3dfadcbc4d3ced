/*
 * Extends the simulation result reader with a wave id setter and untyped statistical output.
 */
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate
{
    public interface IWaveTemplateSimulateResult:ISimulateResult
    {
        void SetWaveId(string waveId);
        object GetStatistical();
    }
}
