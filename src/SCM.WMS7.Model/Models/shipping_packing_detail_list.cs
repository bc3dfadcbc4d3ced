namespace SCM.WMS7.Model.Models
{
    public class shipping_packing_detail_list
    {
    }
}
