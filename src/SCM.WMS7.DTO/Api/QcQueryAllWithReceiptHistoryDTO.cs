using SCM.WMS7.DTO.Query;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    /// <summary>A QC order with its lines and history, and the receipt with the received rows they checked.</summary>
    public class QcQueryAllWithReceiptHistoryDTO
    {
        public QcQueryDTO Order { get; set; }
        public List<QcDetailQueryDTO> Details { get; set; }
        public List<QcDetailHistoryQueryDTO> Historys { get; set; }
        public ReceiptQueryDTO Receipt { get; set; }
        public List<ReceiptDetailHistoryQueryDTO> ReceiptHistorys { get; set; }
    }
}
