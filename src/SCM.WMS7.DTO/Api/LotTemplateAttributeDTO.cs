/*
 * Maps one lot attribute field of a lot template to a field name and table, with string active and
 * replace flags.
 */
namespace SCM.WMS7.DTO.Api
{
    public class LotTemplateAttributeDTO
    {
        public string GUID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string LOT_TEMPLATE_ID { get; set; }
        public string LOT_ATTR_FIELD { get; set; }
        public string FIELD_NAME { get; set; }
        public string IS_REPLACE { get; set; }
        public string TABLE_NAME_SC { get; set; }
    }
}
