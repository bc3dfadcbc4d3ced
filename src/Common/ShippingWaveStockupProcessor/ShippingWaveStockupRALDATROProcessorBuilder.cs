using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.DTO.Enum;
using SCM.WMS7.DTO.EventHandler;
using SCM.WMS7.DTO.Other;
using SCM.WMS7.DTO.Query;
using SCM.WMS7.Model.Consts;
using SCM.WMS7.Model.Models;

namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor
{
    /// <summary>
    /// Builds the processor chain of the RALDATRO stock-up: whole pallets from any location holding
    /// stock (storage locations for used-quantity checks), then piece locations for the rest.
    /// </summary>
    public class ShippingWaveStockupRALDATROProcessorBuilder
    {
        /// <summary>
        /// The processors in the order they run; each adds its lines to details. Line ids come from
        /// lineIdMap.
        /// </summary>
        public static List<ShippingWaveStockupAbstractProcessor> Build(Quantum.FrameWorkCore.EFEx.CrudRepositoryBase repo, wave_template template, List<string> trackFields, Dictionary<string, decimal> lineIdMap,
            CacheOwnerInfo ownerInfo, List<shipping_stockup_detail> details, string skuOwnerId, List<replenishment> replenishments,
            Func<List<v_shipping_detail_list>, string, List<string>> mapper = null, List<location> locations = null, bool isGenerateStocupId = false, bool isGenerateId = false,
            List<vinventory> uncompletedRepenishmentInvs = null, string stockupRuleType = null, stockup_rule stockupRule = null)
        {
            var storage = new ShippingWaveStockupRALDATROStorageProcessor(repo, template, trackFields, lineIdMap)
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
            var processors = new List<ShippingWaveStockupAbstractProcessor> { storage, pice };
            foreach (var processor in processors)
            {
                processor.SkuOwnerId = skuOwnerId;
                processor.StockupRule = stockupRule;
                processor.SetCurrentDetails(details);
            }
            return processors;
        }
    }
}
