using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    public class LoadPlanDetailQueryDto
    {
        public string CUSTOMER_ID { get; set; }
        public List<string> LOC_CONVERGE_LIST { get; set; }
        public string O_UDF1 { get; set; }
        public string O_UDF10 { get; set; }
        public string O_UDF2 { get; set; }
        public string O_UDF3 { get; set; }
        public string O_UDF4 { get; set; }
        public string O_UDF5 { get; set; }
        public string O_UDF6 { get; set; }
        public string O_UDF7 { get; set; }
        public string O_UDF8 { get; set; }
        public string O_UDF9 { get; set; }
        public string WH_ID { get; set; }
    }
}
