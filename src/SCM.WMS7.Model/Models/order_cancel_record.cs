namespace SCM.WMS7.Model.Models
{
    public class order_cancel_record
    {
    }
}
