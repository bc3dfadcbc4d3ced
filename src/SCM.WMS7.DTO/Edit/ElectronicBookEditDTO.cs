/*
 * Holds an electronic book entry for one owner's SKU: project, sequence number, registration and
 * declaration texts, COO, FLEX_HS_CODE and a lot template id.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ElectronicBookEditDTO
    {
        public string COO { get; set; }
        /// <summary>
        /// EBOOK_ID is an int that reads 0 when unset, while EBOOK_SEQNO is kept as a string.
        /// </summary>
        public int EBOOK_ID { get; set; }
        public string EBOOK_PROJECT { get; set; }
        public string EBOOK_SEQNO { get; set; }
        public string OWNER_ID { get; set; }
        public string REGIST_CHINESE_NAME { get; set; }
        public string SKU_ID { get; set; }
        public string STANDARD_DECLARATIONINFO { get; set; }
        public string SUPERVISORY_TERM { get; set; }
        public string EBOOK_FROM_SC { get; set; }
        public string FLEX_HS_CODE { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
    }
}
