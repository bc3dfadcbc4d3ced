namespace SCM.WMS7.Model.Models
{
    public class sku_mutex_rule_detail
    {
    }
}
