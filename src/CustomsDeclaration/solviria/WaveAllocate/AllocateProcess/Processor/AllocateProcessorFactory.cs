/*
 * Chooses the allocation processor for each SKU. SetOwner and SetOptions must be called before
 * CreateProcessor. CreateProcessor reads the owner only when the area production-date option is
 * on. With that option on, SKUs for which IsSalePromptionSku is false get the mix processor, and
 * all others get the quantity processor.
 */
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.BuiltInSetting;
using SCM.WMS7.Service.Outbound.Wave;

namespace SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess.Processor
{
    public class AllocateProcessorFactory
    {
        private AllocateProcessorByMix allocateProcessorByMix;
        private AllocateProcessorByQty allocateProcessorByQty;
        private CacheOwnerInfo ownerInfo;
        private WMS7.Model.Models.owner owner;
        private bool isSupportAreaProductDateLimit;
        private SettingProvider setting;

        public AllocateProcessorFactory(AllocateProcessorByMix allocateProcessorByMix, AllocateProcessorByQty allocateProcessorByQty, CacheOwnerInfo ownerInfo, SettingProvider setting)
        {
            this.allocateProcessorByMix = allocateProcessorByMix;
            this.allocateProcessorByQty = allocateProcessorByQty;
            this.ownerInfo = ownerInfo;
            this.setting = setting;
        }

        public void SetOwner(WMS7.Model.Models.owner owner)
        {
            this.owner = owner;
        }



        public void SetOptions(bool isSupportAreaProductDateLimit)
        {
            this.isSupportAreaProductDateLimit = isSupportAreaProductDateLimit;
        }

        public IAllocateProcessor CreateProcessor(string skuId)
        {
            if (isSupportAreaProductDateLimit)
            {
                // Uses SKU_OWNER_ID when it is not null, otherwise OWNER_ID. The owner must
                // already be set here.
                if (!this.setting.IsSalePromptionSku(owner.SKU_OWNER_ID ?? owner.OWNER_ID, skuId))
                    return allocateProcessorByMix;
            }

            // Reached when the option is off, or for SKUs where IsSalePromptionSku is true. Every
            // call returns the same injected instance.
            return allocateProcessorByQty;
        }
    }
}
