/*
 * Contract for pre-allocation: setters supply the wave, owner, rotation rule id and wave data, and
 * Allocate maps grouped order details to allocation results.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreAllocateProcessor
{
    public interface IPreAllocateProcessor
    {
        //是否有库存
        bool HasInv { get; }

        void SetWaveGenerateProcessData(IWaveGenerateProcessData waveGenerateProcessData);

        /// <summary>
        /// The interface itself fixes no call order between the setters and Allocate.
        /// </summary>
        List<AllocateProcessResult> Allocate(List<GroupLotVOrderDetailList> groups);

        void SetWaveDataInvPrepareData(IWaveDataProcessor waveDataProcessor);

        void SetOwner(owner owner);
        
        void SetRotationRuleId(string v);

        void SetWave(wave wave);
    }
}
