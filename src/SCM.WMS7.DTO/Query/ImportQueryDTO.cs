/*
 * Selects an import setting by its id and warehouse.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ImportQueryDTO
    {
        public string IMPORT_SETTING_ID { get; set; }
        public string WH_ID { get; set; }
    }
}
