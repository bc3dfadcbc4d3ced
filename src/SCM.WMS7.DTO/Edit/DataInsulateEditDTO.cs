/*
 * Carries a data insulate entry: its DI_ID, equipment type and module name.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class DataInsulateEditDTO
    {
        public string DI_ID { get; set; }
        public string EQUIPMENT_TYPE { get; set; }
        public string MODULE_NAME { get; set; }
    }
}
