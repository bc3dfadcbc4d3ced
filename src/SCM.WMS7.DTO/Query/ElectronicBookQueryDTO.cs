/*
 * Holds one electronic book line tying an owner's SKU to a book number, sequence, project and
 * source. EBOOK_ID is an int that reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ElectronicBookQueryDTO
    {
        public string EBKOOK_UDF2 { get; set; }
        public string EBKOOK_UDF3 { get; set; }
        public string EBOOK_FROM_SC { get; set; }
        public int EBOOK_ID { get; set; }
        public string EBOOK_NO { get; set; }
        public string EBOOK_PROJECT { get; set; }
        public string EBOOK_SEQNO { get; set; }
        public string GENERAL_TRADE { get; set; }
        public string OWNER_ID { get; set; }
        public string SKU_ID { get; set; }
        public string SUPERVISORY_TERM { get; set; }
    }
}
