namespace SCM.WMS7.DTO.Query
{
    public class LoadPlanDetailQueryDto
    {
        public string CUSTOMER_ID { get; set; }
        public string LOC_CONVERGE_LIST { get; set; }
    }
}
