/*
 * Holds an import setting header with its field details. Each ImportSettingDetailEditDTO repeats
 * IMPORT_SETTING_ID, IMPORT_TEMPLATE_ID and WH_ID by name, and nothing here keeps them equal to
 * the header's.
 */
using System.Collections.Generic;
namespace SCM.WMS7.DTO.Edit
{
    public class ImportSettingEditDTO
    {
        public string IMPORT_SETTING_ID { get; set; }
        public string IMPORT_TEMPLATE_ID { get; set; }
        public string IMPORT_TYPE { get; set; }
        /// <summary>
        /// The detail list is null until assigned, and IMPORT_MAX_COUNT reads 0 when unset.
        /// </summary>
        public List<ImportSettingDetailEditDTO> ImportSettingDetailEditDTOList { get; set; }
        public string WH_ID { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public decimal IMPORT_MAX_COUNT { get; set; }
        public string IMPORT_SHEET_NAME { get; set; }
        public string IS_DEFAULT { get; set; }
        public string IS_INSERT_DATA { get; set; }
        public string IS_SYS_CREATED { get; set; }
        public string IS_UPDATE_DATA { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
    }
}
