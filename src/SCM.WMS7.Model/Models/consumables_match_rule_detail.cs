namespace SCM.WMS7.Model.Models
{
    public class consumables_match_rule_detail
    {
    }
}
