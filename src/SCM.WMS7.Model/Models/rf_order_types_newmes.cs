namespace SCM.WMS7.Model.Models
{
    public class rf_order_types_newmes
    {
    }
}
