/*
 * Holds one lot attribute code with its group, parent code and child group ids, name, active flag
 * and update stamp. LotAttributeCodeEditDTO has exactly the same properties and types.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LotAttributeCodeDTO
    {
        public string CHILD_GROUP_ID { get; set; }
        public string CODE_ID { get; set; }
        public string GROUP_ID { get; set; }
        public string GROUP_NAME { get; set; }
        public string PARENT_CODE_ID { get; set; }
        public string CODE_NAME { get; set; }
        public string IS_ACTIVE { get; set; }
        public string LAC_UDF2 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
