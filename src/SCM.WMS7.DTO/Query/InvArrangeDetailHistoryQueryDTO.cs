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
        public string TO_LOC { get; set; }
        public string TO_LOT_ATTR03 { get; set; }
        public string TO_LOT_ATTR05 { get; set; }
        public string TO_LOT_ATTR07 { get; set; }
        public string TO_LOT_ATTR15 { get; set; }
    }
}
