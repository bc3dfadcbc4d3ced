// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class PrivateSysCodeQueryDTO
    {
        public string RESOURCE_KEY { get; set; }
        public string CodeNameEN { get; set; }
        public string CodeName { get; set; }
        public string CODE { get; set; }
        public string CodeID { get; set; }
        public string CodeType { get; set; }
        public string PRICODE_D_UDF1 { get; set; }
    }
}
