/*
 * Describes an appointment order for one warehouse and one external order. It holds the package
 * count, the gross weight with its unit and the volume unit, and its detail lines in Items as
 * AppointmetOrderDetail objects.
 */
namespace SCM.WMS7.Proxy.ApiDataDTO
{
    public class AppointmetOrderWithDetailDto
    {
        public string WhId { get; set; }
        public string WhName { get; set; }
        public string ExtOrderId { get; set; }
        public string OrderType { get; set; }
        public string AppointmentType { get; set; }
        public string GrossWeightUom { get; set; }
        public string VolumeUom { get; set; }
        public decimal PackageCount { get; set; }
        public decimal GrossWeight { get; set; }
        public System.Collections.Generic.List<SCM.WMS7.DTO.Shipping.ShippingPack.AppointmetOrderDetail> Items { get; set; }
    }
}
