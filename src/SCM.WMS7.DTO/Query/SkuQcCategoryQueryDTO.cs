namespace SCM.WMS7.DTO.Query
{
    public class SkuQcCategoryQueryDTO
    {
        public string CATEGORY_ID { get; set; }
        public string ID { get; set; }
        public string WH_ID { get; set; }
    }
}
