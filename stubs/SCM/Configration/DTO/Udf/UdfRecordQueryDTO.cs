// Stand-in for another system of the suite (SCM.Configration.DTO.Udf), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Udf
{
    public class UdfRecordQueryDTO
    {
        public string RecordID { get; set; }
        public string TypeName { get; set; }
        public string TTID { get; set; }
        public string RecordValue { get; set; }
    }
}
