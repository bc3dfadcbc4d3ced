/*
 * Pairs an import setting id with IMPORT_MAX_COUNT, a decimal that reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ImportEditDTO
    {
        public decimal IMPORT_MAX_COUNT { get; set; }
        public string IMPORT_SETTING_ID { get; set; }
    }
}
