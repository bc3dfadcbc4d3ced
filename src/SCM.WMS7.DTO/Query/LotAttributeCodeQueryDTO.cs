/*
 * Describes one lot attribute code: its ID and two names within a group, a parent code and child
 * group, a sequence, active, global and system-created flags, a warehouse, and update stamps.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LotAttributeCodeQueryDTO
    {
        public string CHILD_GROUP_ID { get; set; }
        public string CODE_ID { get; set; }
        public string CODE_NAME { get; set; }
        public string CODE_NAME2 { get; set; }
        public string GROUP_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string IS_GLOBAL { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public string PARENT_CODE_ID { get; set; }
        /// <summary>
        /// SEQ_NO is a string, so sorting by it compares text, not numbers. For example, "10" sorts
        /// before "9".
        /// </summary>
        public string SEQ_NO { get; set; }
        public string GROUP_NAME { get; set; }
        public string LAC_UDF2 { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
