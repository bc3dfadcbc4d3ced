namespace SCM.WMS7.Model.Models
{
    public class vreplacement_sku_detail
    {
    }
}
