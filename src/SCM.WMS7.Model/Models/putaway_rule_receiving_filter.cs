namespace SCM.WMS7.Model.Models
{
    public class putaway_rule_receiving_filter
    {
    }
}
