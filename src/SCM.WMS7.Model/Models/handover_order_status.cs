namespace SCM.WMS7.Model.Models
{
    public class handover_order_status
    {
    }
}
