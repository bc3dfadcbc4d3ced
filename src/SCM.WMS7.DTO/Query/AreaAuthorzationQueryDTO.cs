namespace SCM.WMS7.DTO.Query
{
    public class AreaAuthorzationQueryDTO
    {
        public string AREA_ID { get; set; }
    }
}
