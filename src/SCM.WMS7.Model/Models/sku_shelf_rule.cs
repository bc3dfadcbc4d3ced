namespace SCM.WMS7.Model.Models
{
    public class sku_shelf_rule
    {
    }
}
