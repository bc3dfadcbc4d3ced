namespace SCM.WMS7.DTO.Edit
{
    public class BillingContractEditDTO
    {
        public List<BillingContractPaymentDTO> BillingContractPayment { get; set; }
        public string CHARGE_OBJECT_ID { get; set; }
        public string CHARGE_OBJECT_NAME { get; set; }
        public string COMPANY_ID { get; set; }
        public string CONTRACT_CLAUSSE_SC { get; set; }
        public string CONTRACT_ID { get; set; }
        public string CONTRACT_REMARK { get; set; }
        public string CONTRACT_TYPE_SC { get; set; }
        public List<BillingContractDetailEditDTO> Details { get; set; }
        public string IS_CONTAIN_BREAK { get; set; }
        public string IS_TAX_INCLUDED { get; set; }
        public string LAST_UPDATED_BY { get; set; }
        public string LAST_UPDATED_DTTM { get; set; }
        public List<BillingContractPaymentModeEditDTO> Payment_Modes { get; set; }
        public decimal? STATUS { get; set; }
        public string WH_ID { get; set; }
        public List<SCM.WMS7.Model.Models.billing_contract_status> ContractSatusList { get; set; }
    }
}
