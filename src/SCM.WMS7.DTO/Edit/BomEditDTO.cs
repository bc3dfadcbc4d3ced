namespace SCM.WMS7.DTO.Edit
{
    public class BomEditDTO
    {
        public string BOM_ID { get; set; }
        public string IS_ACTIVE { get; set; }
        public string OWNER_ID { get; set; }
        public string SAVE_MODE { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_OWNER_ID { get; set; }
        public string VERSION_NO { get; set; }
    }
}
