namespace SCM.WMS7.DTO.Operation.Wave.Enum
{
    public class OmsTransDataDTO
    {
        public string WhGid { get; set; }
        public string WhId { get; set; }
    }
}
