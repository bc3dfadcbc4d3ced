namespace SCM.WMS7.Model.Models
{
    public class early_warning_rule_notice
    {
    }
}
