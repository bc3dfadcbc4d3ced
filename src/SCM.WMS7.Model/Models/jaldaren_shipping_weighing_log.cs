namespace SCM.WMS7.Model.Models
{
    public class jaldaren_shipping_weighing_log
    {
    }
}
