namespace SCM.WMS7.DTO.Query
{
    public class ProduceScrapQueryDTO
    {
        public string ADJ_ID { get; set; }
        public string PRODUCE_SCRAP_ID { get; set; }
        public int PRODUCE_SCRAP_STATUS_SC { get; set; }
    }
}
