using System;
namespace SCM.WMS7.DTO.Edit
{
    public class AssemblyBomDetailEditDTO
    {
        public decimal? ASSEMBLY_BOM_QTY { get; set; }
        public string ASSEMBLY_ID { get; set; }
        public decimal? BOM_QTY { get; set; }
        public string CREATED_BY { get; set; }
        public DateTime? CREATED_DATE { get; set; }
        public string IS_INHERIT_LOT { get; set; }
        public string IS_MAIN_CONPONENT { get; set; }
        public string OWNER_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string SKU_ID { get; set; }
        public string SKU_NAME { get; set; }
        public string UPDATED_BY { get; set; }
        public DateTime? UPDATED_DATE { get; set; }
        public decimal? LINE_ID { get; set; }
    }
}
