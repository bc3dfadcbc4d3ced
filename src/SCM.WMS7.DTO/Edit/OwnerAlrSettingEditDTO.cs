/*
 * Holds one owner-level field setting keyed by GUID. It has the same lot field, field name,
 * replace flag and table columns as LotTemplateAttributeEditDTO, plus owner and warehouse.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class OwnerAlrSettingEditDTO
    {
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string OWNER_ID { get; set; }
        public string WH_ID { get; set; }
        public string FIELD_NAME { get; set; }
        public string IS_REPLACE { get; set; }
        public string LOT_ATTR_FIELD { get; set; }
        public string TABLE_NAME_SC { get; set; }
    }
}
