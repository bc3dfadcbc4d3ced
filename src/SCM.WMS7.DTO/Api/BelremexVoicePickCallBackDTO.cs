/*
 * Callback payload for a voice-picked line: box, location, product and operation codes, real
 * quantity, record type, status and unit, shipping order id, and the related shipping container
 * with its pick details.
 */
using SCM.WMS7.Model.Models;
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Api
{
    public class BelremexVoicePickCallBackDTO
    {
        public string BoxCode { get; set; }
        public string Code { get; set; }
        public string GroupCode { get; set; }
        public string ID { get; set; }
        /// <summary>
        /// Line (string) and line (nullable decimal) are separate properties that differ only in
        /// letter case, which C# allows.
        /// </summary>
        public string Line { get; set; }
        public string LocCode { get; set; }
        public string OptCode { get; set; }
        public string ProCode { get; set; }
        public decimal? QtyReal { get; set; }
        public string RecordType { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public shipping_container ShippingContainer { get; set; }
        public List<shipping_pick_detail> ShippingPickDetails { get; set; }
        public string Status { get; set; }
        public string Unit { get; set; }
        public decimal? line { get; set; }
        public string CustomerColor { get; set; }
        public string Transport { get; set; }
    }
}
