/*
 * Exposes the CreateWave repository as a simulate function result. It takes no wave id, so the
 * repository's keys are not scoped to a wave.
 */
using SCM.WMS7.DTO.Dto;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Contract.WMS7;
using Quantum.Framework;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect;
using SCM.WMS7.Service.Common.BusinessFunctionData.Collect.DTO;
using SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.Respository;

namespace SCM.WMS7.Service.Common.BusinessFunctionData.Simulate.WaveTemplate
{
    public class CreateWaveSimulateResult : ISimulateFunctionResult
    {
        public CreateWaveSimulateResult(CreateWaveSimulateResultRespository respository)
        {
            this.Respository = respository;
        }

        /// <summary>
        /// Typed as the interface, so callers reach the repository only through its interface
        /// members.
        /// </summary>
        public Respository.ISimulateFunctionResultRespository Respository
        {
            get;
            private set;
        }
    }
}
