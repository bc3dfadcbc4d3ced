namespace SCM.WMS7.Model.Models
{
    public class vas_order_detail
    {
    }
}
