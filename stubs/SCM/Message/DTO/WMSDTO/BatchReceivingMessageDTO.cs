// Stand-in for another system of the suite (SCM.Message.DTO.WMSDTO), which can't be had: declared from its uses in src/.
namespace SCM.Message.DTO.WMSDTO
{
    public class BatchReceivingMessageDTO
    {
        public string WH_ID { get; set; }
        public string LOCS { get; set; }
    }
}
