/*
 * Extends the billing contract edit DTO with an ORG_CONTRACT_ID string for contract copying.
 */
namespace SCM.WMS7.DTO.Implement
{
    public class ContractCopyDTO : global::SCM.WMS7.DTO.Edit.BillingContractEditDTO
    {
        public string ORG_CONTRACT_ID { get; set; }
    }
}
