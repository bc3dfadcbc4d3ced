// Stand-in for another system of the suite (SCM.Cloud.DTO), which can't be had: declared from its uses in src/.
namespace SCM.Cloud.DTO
{
    public class UdfReportPara
    {
        public string Field { get; set; }
        public string Value { get; set; }
    }
}
