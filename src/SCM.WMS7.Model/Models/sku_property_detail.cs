namespace SCM.WMS7.Model.Models
{
    public class sku_property_detail
    {
    }
}
