// Stand-in for another system of the suite (SCM.WebWork.Jobs.UserJob.SolnoRen.DTO), which can't be had: the
// envelope of a call to the order system (OMS): value, token and language.
namespace SCM.WebWork.Jobs.UserJob.SolnoRen.DTO
{
    public class OmsApiArgs<T>
    {
        public T v { get; set; }
        public string tk { get; set; }
        public string lg { get; set; }
    }
}
