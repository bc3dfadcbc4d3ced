using SCM.WMS7.Model.ShippingSerialDetail;

namespace SCM.WMS7.Model.Models
{
    /// <summary>The assembly serial row as a shipping serial: its SERIAL_NO, the assembly order (ASSEMBLY_ID) and SERIAL_STATUS.</summary>
    public partial class assembly_serial_detail : IShippingSerialDetail
    {
        public string GetSerialNo() => SERIAL_NO;

        public string GetOrderId() => ASSEMBLY_ID;

        public int GetStatus() => SERIAL_STATUS;

        public void SetStatus(int status) => SERIAL_STATUS = status;
    }
}
