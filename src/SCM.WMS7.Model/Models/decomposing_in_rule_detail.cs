namespace SCM.WMS7.Model.Models
{
    public class decomposing_in_rule_detail
    {
    }
}
