/*
 * Holds one line of a load plan: load ID and line number, customer, warehouse, a GUID string, ten
 * O_UDF fields and a list of converge locations.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Query
{
    /// <summary>A load plan line: LoadOrderService answers load_plan_detail rows as this DTO (GetQueryModeList&lt;load_plan_detail, LoadPlanDetailQueryDto&gt;), so it carries the table's columns.</summary>
    public class LoadPlanDetailQueryDto
    {
        public string CUSTOMER_ID { get; set; }
        /// <summary>
        /// LOC_CONVERGE_LIST is the only collection member and has no initializer, so it stays null
        /// until a list is assigned.
        /// </summary>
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
        public string CUSTOMER_NAME { get; set; }
        public string GUID { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOAD_ID { get; set; }
    }
}
