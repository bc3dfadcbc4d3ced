/*
 * Assigns a container and a customer to an area, identified by a GUID string.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class AreaContainerEditDTO
    {
        public string AREA { get; set; }
        public string CONTAINER_ID { get; set; }
        public string CUSTOMER_ID { get; set; }
        public string GUID { get; set; }
    }
}
