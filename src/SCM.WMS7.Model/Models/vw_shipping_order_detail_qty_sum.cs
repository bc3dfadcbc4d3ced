namespace SCM.WMS7.Model.Models
{
    public class vw_shipping_order_detail_qty_sum
    {
    }
}
