namespace SCM.WMS7.Model.Models
{
    public class distribute_rule_relation
    {
    }
}
