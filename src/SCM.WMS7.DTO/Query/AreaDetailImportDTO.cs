namespace SCM.WMS7.DTO.Query
{
    public class AreaDetailImportDTO
    {
        public string AREA_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
