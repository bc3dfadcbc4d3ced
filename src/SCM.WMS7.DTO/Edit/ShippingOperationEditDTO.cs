using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The shipping_operation row as the UI edits and lists it (registered against shipping_operation with AddModelDto in RegisterOraModel).
    /// </summary>
    public class ShippingOperationEditDTO
    {
        public DateTime? OPERATION_DATE { get; set; }
        public string OPERATION_ID { get; set; }
        public string OPERATION_LOG { get; set; }
        public string OPERATION_NAME { get; set; }
        public string OPERATION_PAR { get; set; }
        public string OPERATION_STATUS { get; set; }
        public string OPERATION_TYPE { get; set; }
        public string OPERATION_TYPE_MEMO { get; set; }
        public string OPERATION_USER { get; set; }
        public string OPERATION_USER_NAME { get; set; }
        public string REFERRAL_ID { get; set; }
        public string SHIPPING_ORDER_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
