namespace SCM.WMS7.Model.Models
{
    public class shipping_container_detail_copy
    {
    }
}
