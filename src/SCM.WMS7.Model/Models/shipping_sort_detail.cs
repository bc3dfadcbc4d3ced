namespace SCM.WMS7.Model.Models
{
    public class shipping_sort_detail
    {
    }
}
