namespace SCM.WMS7.Model.Models
{
    public class message_err_subscription
    {
    }
}
