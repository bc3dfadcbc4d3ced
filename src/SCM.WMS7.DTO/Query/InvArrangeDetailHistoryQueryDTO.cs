namespace SCM.WMS7.DTO.Query
{
    public class InvArrangeDetailHistoryQueryDTO
    {
        public string ARRANGE_ID { get; set; }
        public string GUID { get; set; }
        public string LPN_ID { get; set; }
        public string TO_LPN_GRID { get; set; }
        public string TO_LPN_ID { get; set; }
        public string TO_LPN_LAYER { get; set; }
    }
}
