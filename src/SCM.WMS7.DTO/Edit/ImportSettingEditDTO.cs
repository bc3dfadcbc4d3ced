using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ImportSettingEditDTO
    {
        public string IMPORT_SETTING_ID { get; set; }
        public string IMPORT_TEMPLATE_ID { get; set; }
        public string IMPORT_TYPE { get; set; }
        public List<ImportSettingDetailEditDTO> ImportSettingDetailEditDTOList { get; set; }
        public string WH_ID { get; set; }
    }
}
