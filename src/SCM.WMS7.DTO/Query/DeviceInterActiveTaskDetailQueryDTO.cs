namespace SCM.WMS7.DTO.Query
{
    public class DeviceInterActiveTaskDetailQueryDTO
    {
        public string DITD_UDF1 { get; set; }
        public string DITD_UDF3 { get; set; }
        public string LOC { get; set; }
        public string LPN_ID { get; set; }
        public string TO_LOC { get; set; }
    }
}
