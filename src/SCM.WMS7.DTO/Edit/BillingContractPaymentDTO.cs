using System;

namespace SCM.WMS7.DTO.Edit
{
    /// <summary>
    /// The billing_contract_payment_mode row as the UI edits and lists it (registered against billing_contract_payment_mode with AddModelDto in RegisterOraModel).
    /// </summary>
    public class BillingContractPaymentDTO
    {
        public string CLIENT_ID { get; set; }
        public string CONTRACT_ID { get; set; }
        public string CREATED_BY { get; set; }
        public string GUID { get; set; }
        public string IO_TYPE { get; set; }
        public string PAYMENT_MODE_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
