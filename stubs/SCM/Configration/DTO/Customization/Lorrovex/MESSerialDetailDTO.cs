// Stand-in for another system of the suite (SCM.Configration.DTO.Customization.Lorrovex), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Customization.Lorrovex
{
    public class MESSerialDetailDTO
    {
        public string serial_no { get; set; }
        public string wip_no { get; set; }
    }
}
