namespace SCM.WMS7.DTO.Query
{
    public class LpnQueryDTO
    {
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
    }
}
