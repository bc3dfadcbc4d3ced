namespace SCM.WMS7.Model.Models
{
    public class bom_validation_rule_detail
    {
    }
}
