namespace SCM.WMS7.DTO.Edit
{
    public class ContainerEditDTO
    {
        public string CONTAINER_ID { get; set; }
        public string CONTAINER_LOCATION { get; set; }
        public string CONTAINER_TYPE { get; set; }
        public string CONTAINER_USE_STATUS_SC { get; set; }
    }
}
