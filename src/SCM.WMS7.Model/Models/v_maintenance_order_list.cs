namespace SCM.WMS7.Model.Models
{
    public class v_maintenance_order_list
    {
    }
}
