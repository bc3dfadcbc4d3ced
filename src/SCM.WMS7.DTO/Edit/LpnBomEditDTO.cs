namespace SCM.WMS7.DTO.Edit
{
    public class LpnBomEditDTO
    {
        public string BOM_ID { get; set; }
        public string LPN_ID { get; set; }
    }
}
