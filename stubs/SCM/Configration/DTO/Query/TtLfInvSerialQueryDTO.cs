// Stand-in for another system of the suite (SCM.Configration.DTO.Query), which can't be had: declared from its uses in src/.
namespace SCM.Configration.DTO.Query
{
    public class TtLfInvSerialQueryDTO
    {
        public global::System.DateTime? CREATED_DATE { get; set; }
        public string SERIAL_NO { get; set; }
    }
}
