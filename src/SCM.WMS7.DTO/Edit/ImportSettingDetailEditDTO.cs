/*
 * Describes one field of an import setting: the FIELD_ID it fills, its IMPORT_NAME and default
 * value, and its sub sheet and sub type. It also holds ordering numbers and flag strings for
 * whether the field is imported, must be input, is a key or primary field, is editable or updates
 * data.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ImportSettingDetailEditDTO
    {
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string FIELD_ID { get; set; }
        public string FIELD_NAME { get; set; }
        public string IMPORT_DEFAULT_VALUE { get; set; }
        public string IMPORT_NAME { get; set; }
        /// <summary>
        /// IMPORT_SEQ_NO, IMPORT_TYPE_SEQ_NO and LINE_ID are non-nullable decimals, so a fresh
        /// detail reads 0 for all three rather than null.
        /// </summary>
        public decimal IMPORT_SEQ_NO { get; set; }
        public string IMPORT_SETTING_ID { get; set; }
        public string IMPORT_SUB_SHEET_NAME { get; set; }
        public string IMPORT_SUB_TYPE { get; set; }
        public string IMPORT_TEMPLATE_ID { get; set; }
        public decimal IMPORT_TYPE_SEQ_NO { get; set; }
        public string IS_ALLOW_EDIT { get; set; }
        public string IS_IMPORT { get; set; }
        public string IS_KEY_FIELD { get; set; }
        public string IS_MUST_INPUT { get; set; }
        public string IS_PRIMARY_FIELD { get; set; }
        public string IS_SYS_MUST { get; set; }
        public string IS_UPDATE_DATA { get; set; }
        public decimal LINE_ID { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public string WH_ID { get; set; }
    }
}
