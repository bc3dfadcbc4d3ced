namespace SCM.WMS7.DTO.Edit
{
    public class LotTemplateAttributeEditDTO
    {
        public string LOT_ATTR_FIELD { get; set; }
    }
}
