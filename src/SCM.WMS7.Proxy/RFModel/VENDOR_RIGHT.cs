/*
 * Holds a single VENDOR_ID string, null until a caller sets it.
 */
namespace SCM.WMS7.Proxy.RFModel
{
    public class VENDOR_RIGHT
    {
        public string VENDOR_ID { get; set; }
    }
}
