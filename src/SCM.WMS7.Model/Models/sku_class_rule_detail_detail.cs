namespace SCM.WMS7.Model.Models
{
    public class sku_class_rule_detail_detail
    {
    }
}
