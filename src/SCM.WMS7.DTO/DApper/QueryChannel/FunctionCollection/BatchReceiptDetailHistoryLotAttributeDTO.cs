/*
 * Pairs one LotAttributeDTO with a list of ReceiptDetailHistoryEditDTO records, so a batch states
 * its lot attributes once beside its history lines.
 */
using System.Collections.Generic;
using SCM.WMS7.DTO.Edit;
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.DApper.QueryChannel.FunctionCollection
{
    public class BatchReceiptDetailHistoryLotAttributeDTO
    {
        public LotAttributeDTO LotAttribute { get; set; }
        public List<ReceiptDetailHistoryEditDTO> ReceiptDetailHistoryList { get; set; }
    }
}
