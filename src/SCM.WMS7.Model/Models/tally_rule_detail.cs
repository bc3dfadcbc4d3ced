namespace SCM.WMS7.Model.Models
{
    public class tally_rule_detail
    {
    }
}
