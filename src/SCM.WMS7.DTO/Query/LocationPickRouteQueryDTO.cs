namespace SCM.WMS7.DTO.Query
{
    public class LocationPickRouteQueryDTO
    {
        public string MAIN_CONTAINER_SYS_CODE { get; set; }
        public string MAIN_CONTAINER_SYS_NAME { get; set; }
        public string PICK_ROUTE_ID { get; set; }
    }
}
