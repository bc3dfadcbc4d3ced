/*
 * Header of a bill of materials as edited: id, name, version, owning SKU and owner, active and
 * global flags, save mode, split control and two user-defined fields, all held as strings.
 */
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
        public string ASSEMBLY_PART_NAME { get; set; }
        public string BOM_NAME { get; set; }
        public string BOM_UDF1 { get; set; }
        public string BOM_UDF2 { get; set; }
        public string IS_GLOBAL { get; set; }
        public string SPLIT_CONTORL { get; set; }
    }
}
