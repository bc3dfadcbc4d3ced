/*
 * Records one seal on a load: seal ID, type and active flag, who sealed it and when, a substitute,
 * and who created the record at what time.
 */
namespace SCM.WMS7.DTO.Query
{
    public class LoadSealQueryDTO
    {
        public DateTime? CREATED_TIME { get; set; }
        public string CREATED_WHO { get; set; }
        public decimal LINE_ID { get; set; }
        public string LOAD_ID { get; set; }
        public string SEAL_ACTIVE { get; set; }
        public DateTime? SEAL_DATE { get; set; }
        public string SEAL_ID { get; set; }
        public string SEAL_PEOPLE { get; set; }
        public string SEAL_SUBSTITUTE { get; set; }
        public string SEAL_TYPE { get; set; }
    }
}
