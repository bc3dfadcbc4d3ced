/*
 * Pairs a transfer query header with the first of its detail rows.
 */
using SCM.WMS7.DTO.Query;
namespace SCM.WMS7.DTO.Other
{
    public class InvTransferQueryResult
    {
        public InvTransferDetailQueryDTO FirstDetailQueryDTO { get; set; }
        public InvTransferQueryDTO InvTransferQueryDTO { get; set; }
    }
}
