/*
 * Ids for an import setting, its template, a new template and a target toWhgId.
 */
namespace SCM.WMS7.DTO.Other
{
    public class ImportSetDTO
    {
        public string importSettingId { get; set; }
        public string importTemplateId { get; set; }
        public string newImportTemplateId { get; set; }
        public string toWhgId { get; set; }
    }
}
