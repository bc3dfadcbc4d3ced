// Stand-in for another system of the suite (SCM.WebWork.DTO.Edit, the scheduled-job manager), which can't be
// had: the name and group that identify one job.
namespace SCM.WebWork.DTO.Edit
{
    public class JobKeyDTO
    {
        public string JOB_NAME { get; set; }
        public string JOB_GROUP { get; set; }
    }
}
