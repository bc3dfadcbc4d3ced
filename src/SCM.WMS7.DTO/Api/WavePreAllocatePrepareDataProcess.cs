using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.Common.Processor.AdditionalProcess;
using SCM.WMS7.Service.IService;

namespace SCM.WMS7.DTO.Api
{
    /// <summary>
    /// Data preload of the wave pre-allocation (WavePreAllocateProcessor.Reset sets it as its data
    /// processor): the same order / SKU / pack / customer / location preload as the wave allocation.
    /// </summary>
    public class WavePreAllocatePrepareDataProcess : WaveAllocatePrepareDataProcess
    {
        public WavePreAllocatePrepareDataProcess(CacheShippingOrderRelatedData relatedData
            , CacheOwnerInfo ownerInfo
            , CacheParterData partnerInfo
            , ISkuPackService skuPackService
            , CacheWaveTemplateData waveTemplateData
            , CacheLocationData locData)
            : base(relatedData, ownerInfo, partnerInfo, skuPackService, waveTemplateData, locData)
        {
        }
    }
}
