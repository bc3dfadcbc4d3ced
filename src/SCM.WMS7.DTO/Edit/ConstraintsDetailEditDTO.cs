/*
 * One condition of a constraint: the table and field it tests, an operator and value, a group,
 * line id and warehouse, and entity, attribute mask, or and sign strings.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class ConstraintsDetailEditDTO
    {
        public string CONDITIONS { get; set; }
        public string CONSTRAINT_ID { get; set; }
        public string FIELD_TABLE { get; set; }
        public string GROUP { get; set; }
        /// <summary>
        /// LINE_ID is nullable, so a condition can arrive without one and stays null rather than 0.
        /// </summary>
        public decimal? LINE_ID { get; set; }
        public string OPERATOR { get; set; }
        public string TABLE_FIELD { get; set; }
        public string TABLE_FIELD_NAME { get; set; }
        public string TABLE_NAME_SC { get; set; }
        public string VALUE { get; set; }
        public string WH_ID { get; set; }
        public string CONSTRAINT_ENTITY { get; set; }
        public string CONSTRAINT_INFO_ENTITY { get; set; }
        public string CONSTRAINT_ATTR_MASK { get; set; }
        public string CONSTRAINT_ATTR_OR { get; set; }
        public string CONSTRAINT_ATTR_SIGN { get; set; }
    }
}
