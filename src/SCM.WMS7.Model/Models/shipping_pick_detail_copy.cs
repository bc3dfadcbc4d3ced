namespace SCM.WMS7.Model.Models
{
    public class shipping_pick_detail_copy
    {
    }
}
