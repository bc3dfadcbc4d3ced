/*
 * Holds one order filter row: table, field, operator, value, group and logic as text, ordered by a
 * non-nullable SEQ_NO that reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class LocationConvergeOrderFilterEditDTO
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_TABLE { get; set; }
        public string OPERATOR { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GROUP { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOC_CONVERGE { get; set; }
        public string LOGIC { get; set; }
        public decimal SEQ_NO { get; set; }
    }
}
