namespace SCM.WMS7.Model.Models
{
    public class tt_dalbedex_dm_rule_detail
    {
    }
}
