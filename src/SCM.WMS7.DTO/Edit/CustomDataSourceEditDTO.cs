/*
 * Holds a custom data source entry that links an LPN container to a data source, with from and to
 * positions and a status.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class CustomDataSourceEditDTO
    {
        public string CUSTOM_DATA_SOURCE_ID { get; set; }
        public string DATA_SOURCE { get; set; }
        public string FROM_POSITION { get; set; }
        public string LPN_CONTAINER_ID { get; set; }
        public string STATUS { get; set; }
        public string TO_POSITION { get; set; }
    }
}
