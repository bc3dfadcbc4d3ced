namespace SCM.WMS7.Model.Models
{
    public class destination_loc_rule_detail
    {
    }
}
