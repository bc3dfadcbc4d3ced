namespace SCM.WMS7.Model.Models
{
    public class shipping_order_employee
    {
    }
}
