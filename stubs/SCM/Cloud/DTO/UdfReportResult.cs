// Stand-in for another system of the suite (SCM.Cloud.DTO), which can't be had: declared from its uses in src/.
namespace SCM.Cloud.DTO
{
    public class UdfReportResult
    {
        public object Data { get; set; }
    }
}
