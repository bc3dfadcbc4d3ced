namespace SCM.WMS7.Model.ShippingSerialDetail
{
    /// <summary>A serial number leaving the warehouse with an order: the serial, its order and its shipping status (ShippingOrderSerialStatus codes).</summary>
    public interface IShippingSerialDetail
    {
        string GetSerialNo();

        string GetOrderId();

        int GetStatus();

        void SetStatus(int status);
    }
}
