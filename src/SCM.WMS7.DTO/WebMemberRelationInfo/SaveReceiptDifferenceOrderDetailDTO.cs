using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.WebMemberRelationInfo
{
    public class SaveReceiptDifferenceOrderDetailDTO
    {
        public int DifferenceNum { get; set; }
        public string LineId { get; set; }
        public string Lot { get; set; }
        public string OwnerId { get; set; }
        public DateTime? ReceivingDate { get; set; }
        public int ShipmentNum { get; set; }
        public string SkuId { get; set; }
        public string SkuName { get; set; }
        public string SubmitBy { get; set; }
        public string UomId { get; set; }
        public string WmsDetailRemark { get; set; }
    }
}
