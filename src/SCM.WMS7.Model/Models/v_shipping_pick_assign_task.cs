namespace SCM.WMS7.Model.Models
{
    public class v_shipping_pick_assign_task
    {
    }
}
