using Quantum.FrameWorkCore; 
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor
{
    /// <summary>
    /// Builds the processor chain a stock-up strategy runs for one SKU: whole pallets from storage
    /// locations, then piece locations, then the excess taken from storage and turned into
    /// replenishment requests (the exceed processor reads the other two).
    /// </summary>
    public class ShippingWaveStockupProcessorBuilder
    {
        /// <summary>
        /// The processors in the order they run; each adds its lines to details. Line ids come from
        /// lineIdMap; locations (storage locations) is null to let the storage processor read them.
        /// </summary>
        public static List<ShippingWaveStockupAbstractProcessor> Build(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, wave_template template, List<string> trackFields, Dictionary<string, decimal> lineIdMap,
            CacheOwnerInfo ownerInfo, List<shipping_stockup_detail> details, string skuOwnerId, List<replenishment> replenishments,
            Func<List<v_shipping_detail_list>, string, List<string>> mapper = null, List<location> locations = null, bool isGenerateStocupId = false, bool isGenerateId = false,
            List<vinventory> uncompletedRepenishmentInvs = null, string stockupRuleType = null, stockup_rule stockupRule = null)
        {
            var storage = new ShippingWaveStockupStorageProcessor(repo, template, trackFields, lineIdMap)
            {
                Replenishments = replenishments ?? new List<replenishment>(),
                StorgLocs = locations?.Select(n => n.LOC).Distinct().ToList()
            };
            var pice = new ShippingWaveStockupPiceProcessor(repo, template, trackFields, lineIdMap)
            {
                GetConstraintLocsFunc = mapper,
                UncompletedRepenishmentInvs = uncompletedRepenishmentInvs
            };
            pice.SetOwnerInfo(ownerInfo);
            var exceed = new ShippingWaveStockupExceedProcessor(repo, template, trackFields, lineIdMap);
            exceed.SetPiceProcessor(pice);
            exceed.SetStorageProcessor(storage);
            var processors = new List<ShippingWaveStockupAbstractProcessor> { storage, pice, exceed };
            foreach (var processor in processors)
            {
                processor.SkuOwnerId = skuOwnerId;
                processor.StockupRule = stockupRule;
                processor.SetCurrentDetails(details);
            }
            return processors;
        }

        /// <summary>
        /// The same chain for callers that name the storage locations locList.
        /// </summary>
        public static List<ShippingWaveStockupAbstractProcessor> Build(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, wave_template template, List<string> trackFields, Dictionary<string, decimal> lineIdMap,
            CacheOwnerInfo ownerInfo, List<shipping_stockup_detail> details, string skuOwnerId, List<replenishment> replenishments,
            List<location> locList, bool isExec, stockup_rule stockupRule)
        {
            return Build(repo, template, trackFields, lineIdMap, ownerInfo, details, skuOwnerId, replenishments, null, locList, isExec, isExec, null, null, stockupRule);
        }
    }
}
