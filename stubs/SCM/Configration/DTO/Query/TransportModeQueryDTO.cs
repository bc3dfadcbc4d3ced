// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class TransportModeQueryDTO
    {
        public string TransportModeGID { get; set; }
        public string TransportModeID { get; set; }
        public string TransportModeName { get; set; }
    }
}
