/*
 * Holds one filter condition of an inventory count, with table, field, OPERATOR, value, LOGIC and
 * FILTER_GROUP as strings, ordered by an int SEQ_NO. LINE_ID and SEQ_NO read 0 when unset.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class InvCountConstraintDetailEditDTO
    {
        public string FILTER_FIELD { get; set; }
        public string FILTER_GROUP { get; set; }
        public string FILTER_TABLE { get; set; }
        public string FILTER_VALUE { get; set; }
        public string GUID { get; set; }
        public string INVCOUNT_ID { get; set; }
        public int LINE_ID { get; set; }
        public string LOGIC { get; set; }
        public string OPERATOR { get; set; }
        public int SEQ_NO { get; set; }
    }
}
