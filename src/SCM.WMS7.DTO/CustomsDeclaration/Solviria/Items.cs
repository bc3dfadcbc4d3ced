/*
 * One item of a shipment line: item id and name, four oliUdf strings and a nullable orlCount
 * quantity that is null when not supplied.
 */
namespace SCM.WMS7.DTO.CustomsDeclaration.Solviria
{
    public class Items
    {
        public string itemId { get; set; }
        public string itemName { get; set; }
        public string oliUdf1 { get; set; }
        public string oliUdf10 { get; set; }
        public string oliUdf11 { get; set; }
        public string oliUdf2 { get; set; }
        public decimal? orlCount { get; set; }
    }
}
