// Stand-in for another system of the suite (SCM.Message.DTO), which can't be had: declared from its uses in src/.
namespace SCM.Message.DTO
{
    public class BatchDealResult
    {
        public string Id { get; set; }
        public bool Type { get; set; }
        public string Message { get; set; }
        /// <summary>The answering system's code for the outcome.</summary>
        public int Code { get; set; }
    }
}
