/*
 * Assembles the pack-level stock-up processors for one run from services resolved once through the
 * work context. Every processor is built with the same repository, template, track fields and
 * line-id map. Each exceed processor is linked to a processor instance from the same list, and
 * both exceed processors share one Exceeds list when one is given. Finally every processor
 * receives the stock-up rule and the same details list.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.DTO.Api;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Cache;
using SCM.WMS7.Service.IService;
namespace SCM.WMS7.Service.Common.ShippingWaveStockupProcessor.PackLevelGroup
{
    /// <summary>
    /// Builds the pack-level processor chain of the multi-lot store stock-up: whole pallets, then
    /// cases, then pieces, each level from storage, pick locations and replenishment (exceed) in
    /// turn, and last the piece lines that wait on replenishment.
    /// </summary>
    public class ShippingWaveStockupProcessorBuilder
    {
        /// <summary>
        /// The processors in the order they run; each adds its lines to details, the exceed
        /// processors their replenishment requests to exceedStockupDetails (when given).
        /// </summary>
        public static List<ShippingWaveStockupAbstractProcessor> Build(CrudRepositoryBase repo, wave_template template, List<string> trackFields, Dictionary<string, decimal> lineIdMap,
            List<shipping_stockup_detail> details, Func<List<v_shipping_detail_list>, string, List<string>> func, List<vinventory> uncompletedRepenishmentInvs,
            List<ReplenishmentPreViewRequestDTO> exceedStockupDetails, IWmsWorkContext unity, stockup_rule stockupRule)
        {
            // These are resolved once and passed to all nine processors, so they share the same
            // cached owner, pack and location data.
            var ownerInfo = unity.Resolve<CacheOwnerInfo>();
            var skuPackService = unity.Resolve<ISkuPackService>();
            var locationData = unity.Resolve<CacheLocationData>();
            var storage = new ShippingWaveStockupStorageProcessor(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap);
            var caseInStorage = new ShippingWaveStockupCaseInStorageLocProcessor(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap);
            // The constraint function and the unfinished-replenishment list go only to
            // caseProcessor, pieceInCase, piece and pieceNoInvs; the others keep their defaults.
            var caseProcessor = new ShippingWaveStockupCaseProcessor(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap)
            {
                GetConstraintLocsFunc = func,
                UncompletedRepenishmentInvs = uncompletedRepenishmentInvs
            };
            var caseExceed = new ShippingWaveStockupCaseExceedProcessor(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap);
            // caseExceed is handed this same caseProcessor instance, the one that is also placed
            // in the returned list.
            caseExceed.SetCaseProcessor(caseProcessor);
            var pieceInStorage = new ShippingWaveStockupPieceInStorageLocProcessor(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap);
            var pieceInCase = new ShippingWaveStockupPieceInCaseLocProcessor(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap)
            {
                GetConstraintLocsFunc = func,
                UncompletedRepenishmentInvs = uncompletedRepenishmentInvs
            };
            var piece = new ShippingWaveStockupPieceProcessor(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap)
            {
                GetConstraintLocsFunc = func,
                UncompletedRepenishmentInvs = uncompletedRepenishmentInvs
            };
            var pieceExceed = new ShippingWaveStockupPieceExceedProcessor(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap);
            // In the same way, pieceExceed is tied to the piece instance that appears in the list.
            pieceExceed.SetPieceProcessor(piece);
            var pieceNoInvs = new ShippingWaveStockupPieceNoInvsProcessor(repo, ownerInfo, skuPackService, locationData, template, trackFields, lineIdMap)
            {
                GetConstraintLocsFunc = func,
                UncompletedRepenishmentInvs = uncompletedRepenishmentInvs
            };
            // When no list is given, Exceeds is left unset on both exceed processors.
            if (exceedStockupDetails != null)
            {
                // Both exceed processors get the same list object, so whatever either adds ends up
                // in the caller's list.
                caseExceed.Exceeds = exceedStockupDetails;
                pieceExceed.Exceeds = exceedStockupDetails;
            }
            var processors = new List<ShippingWaveStockupAbstractProcessor> { storage, caseInStorage, caseProcessor, caseExceed, pieceInStorage, pieceInCase, piece, pieceExceed, pieceNoInvs };
            foreach (var processor in processors)
            {
                // Every processor gets the same rule and the same details list object that the
                // caller passed in.
                processor.StockupRule = stockupRule;
                processor.SetCurrentDetails(details);
            }
            return processors;
        }
    }
}
