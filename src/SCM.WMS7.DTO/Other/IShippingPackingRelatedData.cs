namespace SCM.WMS7.DTO.Other
{
    public interface IShippingPackingRelatedData
    {
        string ShippingPackingId { get; set; }
    }
}
