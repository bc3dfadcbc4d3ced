namespace SCM.WMS7.Model.ShippingSerialDetail
{
    public interface IShippingSerialDetail
    {
    }
}
