namespace SCM.WMS7.Model.Models
{
    public class ib_order_type_asn_flow
    {
    }
}
