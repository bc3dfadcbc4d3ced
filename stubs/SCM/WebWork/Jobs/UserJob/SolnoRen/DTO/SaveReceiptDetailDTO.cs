// Stand-in for another system of the suite (SCM.WebWork.Jobs.UserJob.SolnoRen.DTO), which can't be had: declared from its uses in src/.
using System;

namespace SCM.WebWork.Jobs.UserJob.SolnoRen.DTO
{
    public class SaveReceiptDetailDTO
    {
        public string ExternalLineId { get; set; }
        public string SkuId { get; set; }
        public string UomId { get; set; }
        public decimal? OrderQty { get; set; }
        public string LotAttr01 { get; set; }
        public string LotAttr02 { get; set; }
        public string LotAttr06 { get; set; }
        public string SkuProperty { get; set; }
        public DateTime? ProduceDate { get; set; }
        public string VendorId { get; set; }
        public string VendorName { get; set; }
    }
}
