namespace SCM.WMS7.Model.Models
{
    public class relay_rule_set_detail
    {
    }
}
