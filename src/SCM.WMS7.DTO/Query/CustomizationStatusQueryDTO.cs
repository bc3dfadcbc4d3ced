/*
 * Holds one custom status with its id, type and description.
 */
namespace SCM.WMS7.DTO.Query
{
    public class CustomizationStatusQueryDTO
    {
        public string STATUS_DESC { get; set; }
        public string STATUS_ID { get; set; }
        public string STATUS_TYPE { get; set; }
    }
}
