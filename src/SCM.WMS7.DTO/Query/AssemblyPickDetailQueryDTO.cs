/*
 * One pick line of an assembly order: allocated, picked, handed-over and assembled quantities, the
 * target location, LPN and case, and a UDFSettingDTO for user fields.
 */
using SCM.WMS7.DTO.Api;
namespace SCM.WMS7.DTO.Query
{
    public class AssemblyPickDetailQueryDTO
    {
        public decimal? ALLOCATED_QTY { get; set; }
        public decimal? ASSEMBLED_QTY { get; set; }
        public string ASSEMBLY_ID { get; set; }
        public string ASSEMBLY_PICK_ID { get; set; }
        /// <summary>
        /// HAVDOVER_QTY is the only non-nullable quantity and reads 0 when unset, while LINE_ID and
        /// the other quantities are nullable.
        /// </summary>
        public decimal HAVDOVER_QTY { get; set; }
        public decimal? LINE_ID { get; set; }
        public decimal? PICKED_QTY { get; set; }
        public string TO_CASE_ID { get; set; }
        public string TO_LOC { get; set; }
        public string TO_LPN_ID { get; set; }
        public UDFSettingDTO UDF { get; set; }
        public string WH_ID { get; set; }
    }
}
