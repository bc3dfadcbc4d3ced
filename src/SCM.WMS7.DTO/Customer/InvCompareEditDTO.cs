/*
 * Holds an inventory count number and type, two free UDF strings, and created and updated audit
 * fields. The audit dates are nullable, fully qualified System.DateTime values, because the file
 * has no using directive.
 */
namespace SCM.WMS7.DTO.Customer
{
    public class InvCompareEditDTO
    {
        public string INVCOUNT_TYPE_SC { get; set; }
        public string INV_COUNT_NO { get; set; }
        public string UDF1 { get; set; }
        public string UDF2 { get; set; }
        public string CREATED_BY { get; set; }
        public System.DateTime? CREATED_DATE { get; set; }
        public string UPDATED_BY { get; set; }
        public System.DateTime? UPDATED_DATE { get; set; }
    }
}
