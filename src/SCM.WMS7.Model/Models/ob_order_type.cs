namespace SCM.WMS7.Model.Models
{
    public class ob_order_type
    {
    }
}
