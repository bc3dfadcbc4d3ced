namespace SCM.WMS7.DTO.Query
{
    public class InvMovePickTaskQueryDTO
    {
        public string AREA_ID { get; set; }
        public string ZONE_ID { get; set; }
    }
}
