// Stand-in for another system of the suite (SCM.Configration.DTO.Edit), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Edit
{
    public class TransportModeEditDTO
    {
        public string TransportModeGID { get; set; }
        public string TransportModeID { get; set; }
        public string TransportModeName { get; set; }
    }
}
