/*
 * Outcome of one batch item: its id, a message and a boolean Type.
 */
namespace SCM.WMS7.DTO.Api
{
    public class BatchDealResultDTO
    {
        public string Id { get; set; }
        public string Message { get; set; }
        public bool Type { get; set; }
    }
}
