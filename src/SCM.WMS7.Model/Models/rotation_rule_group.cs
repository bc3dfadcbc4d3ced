namespace SCM.WMS7.Model.Models
{
    public class rotation_rule_group
    {
    }
}
