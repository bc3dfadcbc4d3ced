namespace SCM.WMS7.Model.Models
{
    public class v_shipping_stockup_detail
    {
    }
}
