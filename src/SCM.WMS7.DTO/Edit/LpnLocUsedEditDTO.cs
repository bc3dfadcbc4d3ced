namespace SCM.WMS7.DTO.Edit
{
    public class LpnLocUsedEditDTO
    {
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public decimal? LOC_USED_QTY { get; set; }
        public string LPN_TYPE_SC { get; set; }
    }
}
