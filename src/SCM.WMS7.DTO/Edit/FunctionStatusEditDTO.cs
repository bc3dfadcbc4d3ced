/*
 * Holds a lock record for a function: who locked or released it and when, the data ids as one
 * string, and an EXPIRE_SECOND that reads 0 when unset.
 */
namespace SCM.WMS7.DTO.Edit
{
    public class FunctionStatusEditDTO
    {
        public string FUNCTION_ID { get; set; }
        public string DATA_ID_LIST { get; set; }
        public int EXPIRE_SECOND { get; set; }
        public string FUNCTION_NAME { get; set; }
        public string IS_LOCKED { get; set; }
        public string LOCKED_BY { get; set; }
        public DateTime? LOCKED_DATE { get; set; }
        public string RELEASED_BY { get; set; }
        public DateTime? RELEASED_DATE { get; set; }
    }
}
