namespace SCM.WMS7.DTO.CustomsDeclaration.LORROVEX
{
    /// <summary>One order of the TMS order query reply.</summary>
    public class OrderInfoQueryResponse
    {
        public string cOrderNo { get; set; }
        public string orderID { get; set; }
        public string statusCode { get; set; }
    }
}
