namespace SCM.WMS7.DTO.Common
{
    /// <summary>A sorting center chute of a DanNiao waybill: its short name and code.</summary>
    public class DanNiaoRdcChuteCodeDTO
    {
        public string rdcShortName { get; set; }
        public string rdcShortCode { get; set; }
    }
}
