// Stand-in for another system of the suite (SCM.WebWork.Jobs.UserJob.SolnoRen.DTO), which can't be had: the
// order system's answer to a batch of receipts, one result per receipt.
using System.Collections.Generic;

namespace SCM.WebWork.Jobs.UserJob.SolnoRen.DTO
{
    public class BatchResultExt
    {
        public List<BatchDealResultExt> Result { get; set; }
    }
}
