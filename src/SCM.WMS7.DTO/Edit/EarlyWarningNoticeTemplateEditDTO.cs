/*
 * Holds a notice template's type, module, email title and content, and exposes its id under two
 * names that share one stored value.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class EarlyWarningNoticeTemplateEditDTO
    {
        public string EARLY_WARNING_MODULE { get; set; }
        public string EARLY_WARNING_TYPE { get; set; }
        public string EMAIL_TITLE { get; set; }
        public string NOTICE_CONTENT { get; set; }
        /// <summary>The template's key column (early_warning_notice_template.NOTICE_TEMPLATE): its id.</summary>
        public string NOTICE_TEMPLATE { get => NOTICE_TEMPLATE_ID; set => NOTICE_TEMPLATE_ID = value; }
        /// <summary>
        /// Backing value for NOTICE_TEMPLATE: after NOTICE_TEMPLATE = "T1" this property also reads
        /// "T1", and whichever name is assigned last decides both.
        /// </summary>
        public string NOTICE_TEMPLATE_ID { get; set; }
        public string NOTICE_TEMPLATE_NAME { get; set; }
    }
}
