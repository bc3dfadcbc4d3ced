namespace SCM.WMS7.DTO.Query
{
    public class DistributeCustomerQueryDTO
    {
        public string SKU_ID { get; set; }
    }
}
