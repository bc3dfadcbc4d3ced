namespace SCM.WMS7.DTO.Edit
{
    public class BomDetailEditDTO
    {
        public string BOM_ID { get; set; }
        public string COMPONENT_SKU_ID { get; set; }
    }
}
