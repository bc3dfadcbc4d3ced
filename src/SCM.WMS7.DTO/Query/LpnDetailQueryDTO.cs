namespace SCM.WMS7.DTO.Query
{
    public class LpnDetailQueryDTO
    {
        public string LPN_ID { get; set; }
    }
}
