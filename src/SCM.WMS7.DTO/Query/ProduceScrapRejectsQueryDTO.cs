/*
 * Keys one reject line by produce scrap id and line number.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ProduceScrapRejectsQueryDTO
    {
        public decimal LINE_ID { get; set; }
        public string PRODUCE_SCRAP_ID { get; set; }
    }
}
