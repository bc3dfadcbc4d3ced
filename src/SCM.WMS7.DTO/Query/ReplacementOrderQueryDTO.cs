using System;

namespace SCM.WMS7.DTO.Query
{
    /// <summary>
    /// The replacement_order row as the UI edits and lists it (registered against replacement_order with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ReplacementOrderQueryDTO
    {
        public string CARRIER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string RCUSTOMER_ADDRESS { get; set; }
        public string RCUSTOMER_REF { get; set; }
        public string RCUSTOMER_ZIP { get; set; }
        public string RECEIPT_ID { get; set; }
        public string REPLACEMENT_ORDER_ID { get; set; }
        [Quantum.FrameWorkCore.WebUI.AttributeTool.ConvertValue(typeof(SCM.Contract.ConvertValue.WMS7.IConvertSysCode), "ReplacementOrderStatus")]
        public int? REPLACEMENT_ORDER_STATUS { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
    }
}
