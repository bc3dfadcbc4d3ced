/*
 * Picks the putaway details for which putaway tasks are generated. Init must be called first with
 * the receipt ids and, optionally, the zone ids that need tasks. GetProcessData then filters the
 * New-status details of those receipts by the zone of their current location.
 */
using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.LF
{
    public class LFGenerateReceiptsPutawayDetailProcess : IGeneratePutawayDetailProcess
    {
        private CrudRepositoryBase repo;

        public LFGenerateReceiptsPutawayDetailProcess(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        List<string> receiptIds;
        List<string> createTaskZoneIds;

        public void Init(List<string> receiptIds, List<string> createTaskZoneIds)
        {
            this.receiptIds = receiptIds;
            this.createTaskZoneIds = createTaskZoneIds;
        }

        /// <summary>
        /// The New-status putaway details of the receipts whose current location lies in one of the
        /// zones that need tasks (every zone when none is given).
        /// </summary>
        public List<putaway_detail> GetProcessData()
        {
            var details = repo.GetByQuery<putaway_detail>(n => receiptIds.Contains(n.RECEIPT_ID) && n.PT_STATUS_SC == SCM.WMS7.DTO.Enum.PutawayStatus.New, true, false);
            if (createTaskZoneIds == null || createTaskZoneIds.Count == 0)
            {
                return details;
            }
            // Distinct locations are collected first so that a single location query can find
            // which of them lie in the requested zones.
            var locs = details.Select(n => n.LOC).Distinct().ToList();
            var zoneLocs = repo.GetQueryableByQuery<location>(n => locs.Contains(n.LOC) && createTaskZoneIds.Contains(n.ZONE_ID)).Select(n => n.LOC).ToList();
            // Details whose location has no matching location row in those zones are dropped.
            return details.Where(n => zoneLocs.Contains(n.LOC)).ToList();
        }
    }
}
