/*
 * Wraps the WaveAllocate repository as a simulate function result that accepts a wave id. The id
 * goes straight to the repository, so results, step outputs and part errors saved or read
 * afterwards all use keys for that wave.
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
    public class WaveAllocateSimulateResult : ISimulateFunctionResult, IHasWaveId
    {
        /// <summary>
        /// The concrete type is kept because SetWaveId is public only on this repository class,
        /// while the base class offers just the protected SetExtId.
        /// </summary>
        private WaveAllocateSimulateResultRespository respository;

        public WaveAllocateSimulateResult(WaveAllocateSimulateResultRespository respository)
        {
            this.respository = respository;
        }

        public Respository.ISimulateFunctionResultRespository Respository
        {
            get { return this.respository; }
        }

        public void SetWaveId(string waveId)
        {
            this.respository.SetWaveId(waveId);
        }
    }
}
