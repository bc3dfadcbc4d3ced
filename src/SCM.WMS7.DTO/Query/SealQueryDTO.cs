/*
 * Carries one seal record's fields as plain settable properties; SEAL_DATE is nullable, while
 * STATUS is a non-nullable int that reads 0 until a caller sets it.
 */
namespace SCM.WMS7.DTO.Query
{
    public class SealQueryDTO
    {
        public string CAR_CONTAINER_NUMBER { get; set; }
        public string FAILURE_REASON { get; set; }
        public string IS_USED { get; set; }
        public string LD_CONTAINER { get; set; }
        public string LOAD_ID { get; set; }
        public DateTime? SEAL_DATE { get; set; }
        public string SEAL_ID { get; set; }
        public string SEAL_PEOPLE { get; set; }
        public string SEAL_TYPE { get; set; }
        public int STATUS { get; set; }
        public string VIRTUAL_SEALS { get; set; }
    }
}
