using SCM.WMS7.DTO.Query;
using SCM.WMS7.Service.Common;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.AllocateProcess;
using SCM.WMS7.Service.CustomsDeclaration.solviria.WaveAllocate.BuiltInSetting;

namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    /// <summary>Matches a wave's stock-up lines with the current inventory rows that can cover them (Solviria).</summary>
    public class NowInventoryForOrderProcess
    {
        private readonly List<vinventory> inventories;
        private readonly List<ShippingStockupDetailQueryDTO> details;
        private readonly SettingProvider settingProvider;
        private readonly CacheOwnerInfo ownerInfo;
        private readonly AreaInvDataProcessor areaInvDataProcessor;

        public NowInventoryForOrderProcess(List<vinventory> inventories, List<ShippingStockupDetailQueryDTO> details, SettingProvider settingProvider,
            CacheOwnerInfo ownerInfo, AreaInvDataProcessor areaInvDataProcessor)
        {
            this.inventories = inventories;
            this.details = details;
            this.settingProvider = settingProvider;
            this.ownerInfo = ownerInfo;
            this.areaInvDataProcessor = areaInvDataProcessor;
        }

        /// <summary>Sets the stock-up lines' inventory fields (INVENTORY_ID...) from the covering inventory; the tree shows
        /// neither what INVENTORY_ID holds (vinventory has no such column) nor which settings and area rules apply, so
        /// it is refused here.</summary>
        public void Wave_SetDtoInfoByInventory()
        {
            throw new NotSupportedException("NowInventoryForOrderProcess.Wave_SetDtoInfoByInventory is not in this tree.");
        }
    }
}
