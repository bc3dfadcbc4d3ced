namespace SCM.WMS7.Model.Models
{
    public class v_relay_selection_rule_detail
    {
    }
}
