namespace SCM.WMS7.DTO.Edit
{
    public class LabelEditDTO
    {
        public string GUID { get; set; }
        public string LABEL_ID { get; set; }
        public string LABEL_RULE_ID { get; set; }
    }
}
