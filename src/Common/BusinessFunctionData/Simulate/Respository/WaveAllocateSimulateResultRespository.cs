/*
 * Reads cached WaveAllocate simulations, with keys scoped to a wave by SetWaveId. Step outputs are
 * read with a type chosen by step name, and the two allocation steps share one result type. Part
 * errors are read as a list of TrigerReplenishmentPartErrorDTO for every step, and there is no
 * statistical result.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.Cache;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.DTO;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO;
using Quantum.Framework;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.Respository
{
    public class WaveAllocateSimulateResultRespository : SimulateFunctionResultRespositoryBase
    {
        public WaveAllocateSimulateResultRespository(IWmsWorkContext unity)
            : base(unity)
        { }

        public override SCM.WMS7.DTO.Enum.FunctionName FunctionName
        {
            get { return SCM.WMS7.DTO.Enum.FunctionName.WaveAllocate; }
        }

        /// <summary>
        /// 波次
        /// </summary>
        /// <param name="waveId"></param>
        public void SetWaveId(string waveId)
        {
            this.SetExtId(waveId);
        }

        public override object GetStatisticalResult(string id)
        {
            return null;
        }

        public override object GetStepOutput(string id, string stepName)
        {
            // Step names must match exactly as they were saved. Any other name returns null
            // without touching the cache.
            switch (stepName)
            {
                case "SearchInv":
                    return Get<WaveSearchInvOutputDTO>(this.GetStepOutputResultKey(id, stepName));
                case "SearchExceedInv":
                    return Get<WaveSearchExceedInvOutputDTO>(this.GetStepOutputResultKey(id, stepName));
                case "Allocate":
                    return Get<WaveAllocateResultDTO>(this.GetStepOutputResultKey(id, stepName));
                case "ExceedAllocate":
                    return Get<WaveAllocateResultDTO>(this.GetStepOutputResultKey(id, stepName));
                case "TrigerReplenishment":
                    return Get<TrigerReplenishmentResultDTO>(this.GetStepOutputResultKey(id, stepName));
                default:
                    return null;
            }
        }

        public override object GetStepPartErrors(string id, string stepName)
        {
            // Not limited to TrigerReplenishment: the part-error key of any step is read with this
            // type.
            return Get<List<TrigerReplenishmentPartErrorDTO>>(this.GetStepPartErrorResultKey(id, stepName));
        }
    }
}
