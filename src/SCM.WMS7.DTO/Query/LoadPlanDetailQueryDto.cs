using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class LoadPlanDetailQueryDto
    {
        public string CUSTOMER_ID { get; set; }
        public List<string> LOC_CONVERGE_LIST { get; set; }
    }
}
