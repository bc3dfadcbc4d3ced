namespace SCM.WMS7.DTO.Edit
{
    public class LocationConvergeEditDTO
    {
        public string IS_ACTIVE { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string LOC_CONVERGE_Mode { get; set; }
        public string LOC_CONVERGE_STATUS { get; set; }
        public List<LocationConvergeOrderFilterEditDTO> location_converge_order_filter { get; set; }
    }
}
