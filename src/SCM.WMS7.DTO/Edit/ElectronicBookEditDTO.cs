namespace SCM.WMS7.DTO.Edit
{
    public class ElectronicBookEditDTO
    {
        public string COO { get; set; }
        public string EBOOK_ID { get; set; }
        public string EBOOK_PROJECT { get; set; }
        public string EBOOK_SEQNO { get; set; }
        public string OWNER_ID { get; set; }
        public string REGIST_CHINESE_NAME { get; set; }
        public string SKU_ID { get; set; }
        public string STANDARD_DECLARATIONINFO { get; set; }
        public string SUPERVISORY_TERM { get; set; }
    }
}
