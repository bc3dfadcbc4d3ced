// Stand-in for another system of the suite (SCM.Message.DTO), which can't be had: the answer to a batch call,
// one result per record.
using System.Collections.Generic;

namespace SCM.Message.DTO
{
    public class BatchResult
    {
        public List<BatchDealResult> Result { get; set; }
    }
}
