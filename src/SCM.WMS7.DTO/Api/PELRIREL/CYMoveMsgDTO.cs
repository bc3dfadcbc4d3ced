/*
 * Carries eight text fields as one message with no behaviour. Every property is a string, so each
 * defaults to null.
 */
namespace SCM.WMS7.DTO.Api.PELRIREL
{
    public class CYMoveMsgDTO
    {
        public string Inbound { get; set; }
        public string Loc { get; set; }
        public string LpnId { get; set; }
        public string MoveId { get; set; }
        public string MoveType { get; set; }
        public string Outbound { get; set; }
        public string UserName { get; set; }
        public string WH_ID { get; set; }
    }
}
