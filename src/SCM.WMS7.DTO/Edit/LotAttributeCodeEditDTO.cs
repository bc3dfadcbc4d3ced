namespace SCM.WMS7.DTO.Edit
{
    public class LotAttributeCodeEditDTO
    {
        public string CHILD_GROUP_ID { get; set; }
        public string CODE_ID { get; set; }
        public string GROUP_ID { get; set; }
        public string GROUP_NAME { get; set; }
        public string PARENT_CODE_ID { get; set; }
    }
}
