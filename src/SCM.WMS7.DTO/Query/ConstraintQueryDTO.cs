/*
 * Holds one constraint by id and type, with its SQL text kept as a plain string.
 */
namespace SCM.WMS7.DTO.Query
{
    public class ConstraintQueryDTO
    {
        public string CONSTRAINT_ID { get; set; }
        public string CONSTRAINT_SQL { get; set; }
        public string CONSTRAINT_TYPE { get; set; }
        public string IS_ACTIVE { get; set; }
    }
}
