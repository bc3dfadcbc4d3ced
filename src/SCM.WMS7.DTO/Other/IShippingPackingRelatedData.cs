namespace SCM.WMS7.DTO.Other
{
    public interface IShippingPackingRelatedData
    {
    }
}
