// Stand-in for another system of the suite (SCM.WebWork.Jobs.UserJob.SolnoRen.DTO), which can't be had: the
// order system's (OMS) answer to a call: whether it succeeded, its message and its value.
namespace SCM.WebWork.Jobs.UserJob.SolnoRen.DTO
{
    public class OmsApiResult<T>
    {
        public bool IsSuccess { get; set; }
        public string msg { get; set; }
        public T v { get; set; }
    }
}
