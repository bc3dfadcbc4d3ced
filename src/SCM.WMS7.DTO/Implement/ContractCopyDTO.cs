namespace SCM.WMS7.DTO.Implement
{
    public class ContractCopyDTO
    {
        public string ORG_CONTRACT_ID { get; set; }
    }
}
