/*
 * An order pick quantity that Execute matches against the replacement total.
 */
namespace SCM.WMS7.Service.VAS.DriveInLocMethod.Interface
{
    public class OrderPickData
    {
        public string Id { get; set; }
        public decimal Qty { get; set; }
    }
}
