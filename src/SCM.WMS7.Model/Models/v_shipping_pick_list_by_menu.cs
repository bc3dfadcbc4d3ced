namespace SCM.WMS7.Model.Models
{
    public class v_shipping_pick_list_by_menu
    {
    }
}
