namespace SCM.WMS7.DTO.Api
{
    /// <summary>A finished unit of an assembly: its serial number and external lot.</summary>
    public class AssemblyExtendInfo
    {
        public string SerialNo { get; set; }
        public string ExternalLot { get; set; }
    }
}
