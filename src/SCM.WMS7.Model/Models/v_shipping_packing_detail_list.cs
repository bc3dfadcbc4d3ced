namespace SCM.WMS7.Model.Models
{
    public class v_shipping_packing_detail_list
    {
    }
}
