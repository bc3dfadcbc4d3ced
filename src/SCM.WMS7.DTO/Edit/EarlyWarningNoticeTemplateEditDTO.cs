namespace SCM.WMS7.DTO.Edit
{
    public class EarlyWarningNoticeTemplateEditDTO
    {
        public string EARLY_WARNING_MODULE { get; set; }
        public string EARLY_WARNING_TYPE { get; set; }
        public string NOTICE_TEMPLATE_ID { get; set; }
        public string NOTICE_TEMPLATE_NAME { get; set; }
    }
}
