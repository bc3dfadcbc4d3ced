/*
 * Carries one receipt line's difference report: the shipped and difference quantities, the line,
 * lot, SKU and unit, who submitted it and a remark.
 */
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.WebMemberRelationInfo
{
    public class SaveReceiptDifferenceOrderDetailDTO
    {
        public decimal DifferenceNum { get; set; }
        public decimal LineId { get; set; }
        public string Lot { get; set; }
        public string OwnerId { get; set; }
        /// <summary>
        /// Only the receiving date is nullable; the decimal quantities and the line id read 0 when
        /// absent.
        /// </summary>
        public DateTime? ReceivingDate { get; set; }
        public decimal ShipmentNum { get; set; }
        public string SkuId { get; set; }
        public string SkuName { get; set; }
        public string SubmitBy { get; set; }
        public string UomId { get; set; }
        public string WmsDetailRemark { get; set; }
        public string SubmitTel { get; set; }
    }
}
