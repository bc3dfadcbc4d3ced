using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The billing_rent_detail row as the UI edits and lists it (registered against billing_rent_detail with AddModelDto in RegisterOraModel).
    /// </summary>
    public class BillingRentDetailEditDTO
    {
        public string CHARGE_TYPE_SC { get; set; }
        public string CODE { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_BYRATE { get; set; }
        public decimal LINE_ID { get; set; }
        public decimal RENT_AMOUNT { get; set; }
        public string RENT_ID { get; set; }
        public string RENT_LOCATION { get; set; }
        public decimal RENT_QTY { get; set; }
        public decimal UNIT_PRICE { get; set; }
        public string WH_ID { get; set; }
    }
}
