/*
 * Reads cached WaveAllocateAndTask simulations, where only the statistical result is typed. Step
 * outputs and part errors read as null. Keys are scoped by the wave set through SetWaveId, so the
 * same wave must be set before saving and before reading.
 */
using System;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.Respository
{
    public class WaveAllocateAndTaskSimulateResultRespository : SimulateFunctionResultRespositoryBase
    {
        public WaveAllocateAndTaskSimulateResultRespository(IWmsWorkContext unity)
            : base(unity)
        { }

        public void SetWaveId(string waveId)
        {
            this.SetExtId(waveId);
        }

        public override SCM.WMS7.DTO.Enum.FunctionName FunctionName
        {
            get { return SCM.WMS7.DTO.Enum.FunctionName.WaveAllocateAndTask; }
        }

        public override object GetStatisticalResult(string id)
        {
            // The saved statistics must be a WaveAllocateAndTaskStatisticalResultDTO to read back
            // as one.
            return Get<WaveAllocateAndTaskStatisticalResultDTO>(this.GetStatisticalResultKey(id));
        }

        public override object GetStepOutput(string id, string stepName)
        {
            return null;
        }

        public override object GetStepPartErrors(string id, string stepName)
        {
            return null;
        }
    }
}
