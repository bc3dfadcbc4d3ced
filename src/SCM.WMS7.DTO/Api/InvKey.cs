namespace SCM.WMS7.DTO.Api
{
    public class InvKey
    {
        public string CASE_ID { get; set; }
        public string KEY_LOT { get; set; }
        public string LOC { get; set; }
        public string LOT { get; set; }
        public string LPN_ID { get; set; }
    }
}
