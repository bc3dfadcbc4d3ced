// Stand-in for another system of the suite (SCM.WebWork.Jobs.UserJob.SolnoRen.DTO), which can't be had: declared from its uses in src/.
namespace SCM.WebWork.Jobs.UserJob.SolnoRen.DTO
{
    public class BatchDealResultExt
    {
        public string ExtId { get; set; }
        public string UniqueId { get; set; }
        public bool Type { get; set; }
    }
}
