// Stand-in for another system of the suite (SCM.Contract.Log.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Contract.Log.DTO.Query
{
    public class BomImportQueryDTO
    {
        public string IS_ACTIVE { get; set; }
        public string IS_BOM_ONLY { get; set; }
        public string IS_MAIN_CONPONENT { get; set; }
        public string IS_INHERIT_LOT { get; set; }
        public string BOM_ID { get; set; }
        public string OWNER_ID { get; set; }
        public string COMPONENT_SKU_ID { get; set; }
        public string SAVE_MODE { get; set; }
        public string SKU_ID { get; set; }
        public string ASSEMBLY_PART_NAME { get; set; }
        public string VERSION_NO { get; set; }
    }
}
