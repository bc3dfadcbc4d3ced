/*
 * Wraps the WaveAllocateAndTask repository as a simulate function result that accepts a wave id.
 * SetWaveId passes the id to the repository, which changes every key it builds afterwards. The
 * wave must therefore be set before results are saved or read.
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
    public class WaveAllocateAndTaskSimulateResult : ISimulateFunctionResult, IHasWaveId
    {
        /// <summary>
        /// The concrete type is kept so that SetWaveId can be passed on to the repository.
        /// </summary>
        private WaveAllocateAndTaskSimulateResultRespository respository;
        public WaveAllocateAndTaskSimulateResult(WaveAllocateAndTaskSimulateResultRespository respository)
        {
            this.respository = respository;
        }

        public ISimulateFunctionResultRespository Respository
        {
            get { return this.respository; }
        }

        public void SetWaveId(string waveId)
        {
            this.respository.SetWaveId(waveId);
        }
    }
}
