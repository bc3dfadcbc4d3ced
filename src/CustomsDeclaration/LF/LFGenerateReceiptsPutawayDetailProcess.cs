using Quantum.FrameWorkCore.EFEx;
using SCM.WMS7.Model.Models;
using SCM.WMS7.Service.Common.Processor.GeneratePutawayDetailProcess;
using System.Collections.Generic;

namespace SCM.WMS7.Service.CustomsDeclaration.LF
{
    /// <summary>
    /// Holds the repository plus the receipt ids and the zones that need tasks; Init must be called
    /// before use.
    /// </summary>
    public class LFGenerateReceiptsPutawayDetailProcess : IGeneratePutawayDetailProcess
    {
        private CrudRepositoryBase repo;

        public LFGenerateReceiptsPutawayDetailProcess(CrudRepositoryBase repo)
        {
            this.repo = repo;
        }

        List<string> receiptIds;
        List<string> createTaskZoneIds;

        /// <summary>
        /// The given lists are stored as references, not copied.
        /// </summary>
        public void Init(List<string> receiptIds, List<string> createTaskZoneIds)
        {
            this.receiptIds = receiptIds;
            this.createTaskZoneIds = createTaskZoneIds;
        }
    }
}
