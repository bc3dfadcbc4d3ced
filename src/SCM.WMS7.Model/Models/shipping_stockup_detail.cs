namespace SCM.WMS7.Model.Models
{
    public class shipping_stockup_detail
    {
    }
}
