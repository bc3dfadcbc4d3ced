using SCM.WMS7.Model.ShippingSerialDetail;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The shipped serial row as a shipping serial: its SERIAL_NO, SHIPPING_ORDER_ID and SHIPPING_SERIAL_STATUS.</summary>
    public partial class shipping_serial_detail_history : IShippingSerialDetail
    {
        public string GetSerialNo() => SERIAL_NO;

        public string GetOrderId() => SHIPPING_ORDER_ID;

        public int GetStatus() => SHIPPING_SERIAL_STATUS;

        public void SetStatus(int status) => SHIPPING_SERIAL_STATUS = status;
    }
}
