namespace SCM.WMS7.Model.Models
{
    public class grid_port_order_filter
    {
    }
}
