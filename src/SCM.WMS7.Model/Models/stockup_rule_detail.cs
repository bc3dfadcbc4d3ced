namespace SCM.WMS7.Model.Models
{
    public class stockup_rule_detail
    {
    }
}
