/*
 * Describes how one waybill prints: the waybill number, carton, shipping order and wave, the
 * template given as content, URL or report ID, the print point and custom area, and an error
 * message. The platform flags mirror those of WayBillParam, and IsCloudPrint is added.
 */
using SCM.WMS7.DTO.Edit;
using System;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class WayBillPrintTemplateDTO
    {
        public string CarrierInterfaceId { get; set; }
        public string CartonNo { get; set; }
        public string CustomArea { get; set; }
        /// <summary>
        /// Typed as object, so any shape can be stored here and a reader must cast or serialize it.
        /// </summary>
        public object CustomizePrintInfo { get; set; }
        public string ErrorMsg { get; set; }
        public bool IsCaiNiao { get; set; }
        public bool IsCloudPrint { get; set; }
        public bool IsDouYin { get; set; }
        public bool IsJD { get; set; }
        public bool IsKuaiDi100 { get; set; }
        public bool IsKuaiDiNiao { get; set; }
        public bool IsPinDuoDuo { get; set; }
        public bool IsSFGJ { get; set; }
        public bool IsSTO { get; set; }
        public bool IsVipShop { get; set; }
        public bool IsYD { get; set; }
        public string PlatformInterfaceId { get; set; }
        public PrintPointDetailEditDTO PrintPoint { get; set; }
        public string PrintReportID { get; set; }
        public string PrintTemplate { get; set; }
        public string PrintTemplateUrl { get; set; }
        public string ShippingOrderId { get; set; }
        public string WaveId { get; set; }
        public string WayBillNo { get; set; }
    }
}
