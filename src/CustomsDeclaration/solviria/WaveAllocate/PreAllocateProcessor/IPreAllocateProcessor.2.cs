/*
 * Declares wave pre-allocation. Setters supply the wave generation data, the inventory preparation
 * processor, the owner, the rotation rule id and the wave. Allocate then turns lot-grouped order
 * details into allocation results.
 */
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.Common.Processor.WaveProcessor;
using SCM.WMS7.Service.Outbound.Wave;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.PreAllocateProcessor
{
    public interface IPreAllocateProcessor
    {
        /// <summary>
        /// Read-only, so callers can only read it.
        /// </summary>
        bool HasInv { get; }

        void SetWaveGenerateProcessData(IWaveGenerateProcessData waveGenerateProcessData);

        List<AllocateProcessResult> Allocate(List<GroupLotVOrderDetailList> groups);

        void SetWaveDataInvPrepareData(IWaveDataProcessor waveDataProcessor);

        void SetOwner(owner owner);

        void SetRotationRuleId(string v);

        void SetWave(wave wave);
    }

    /// <summary>
    /// A separate interface reworks existing allocation results for a list of area ids and returns
    /// a new result list.
    /// </summary>
    public interface IPreReallocateProcessor
    {
        List<AllocateProcessResult> Reallocate(List<string> areaIds, List<AllocateProcessResult> results);
    }
}
