namespace SCM.WMS7.DTO.Query
{
    /// <summary>A production statistic (production_statistical), as listed.</summary>
    public class ProductionStatisticalQueryDTO
    {
        public string PRODUCTION_STATISTICAL_ID { get; set; }
        public int STATUS { get; set; }
    }
}
