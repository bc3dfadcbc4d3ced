namespace SCM.WMS7.Model.Models
{
    public class order_type_rule
    {
    }
}
