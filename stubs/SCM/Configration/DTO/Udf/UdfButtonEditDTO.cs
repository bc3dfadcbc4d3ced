// Stand-in for another system of the suite (SCM.Configration.DTO.Udf), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Udf
{
    public class UdfButtonEditDTO
    {
        public string TypeName { get; set; }
        public string DisplayName { get; set; }
        public string ButtonName { get; set; }
        public string SYS_ID { get; set; }
        public string TTID { get; set; }
        public string URL { get; set; }
        public string InvokeTypeSc { get; set; }
    }
}
