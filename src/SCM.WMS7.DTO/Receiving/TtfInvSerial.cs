namespace SCM.WMS7.DTO.Receiving
{
    /// <summary>The serial's carton number and lot attribute 4 as a serial return brings them.</summary>
    public class TtfInvSerial
    {
        public string CartonNumber { get; set; }
        public string LotAttr4 { get; set; }
    }
}
