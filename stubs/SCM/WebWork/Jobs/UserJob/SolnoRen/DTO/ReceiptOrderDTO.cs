// Stand-in for another system of the suite (SCM.WebWork.Jobs.UserJob.SolnoRen.DTO), which can't be had: declared from its uses in src/.
using System.Collections.Generic;

namespace SCM.WebWork.Jobs.UserJob.SolnoRen.DTO
{
    public class ReceiptOrderDTO
    {
        public string UniqueId { get; set; }
        public SaveReceiptDto ReceiptDTO { get; set; }
        public List<SaveReceiptDetailDTO> ReceiptDetailList { get; set; }
    }
}
