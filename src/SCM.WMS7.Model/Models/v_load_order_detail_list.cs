namespace SCM.WMS7.Model.Models
{
    public class v_load_order_detail_list
    {
    }
}
