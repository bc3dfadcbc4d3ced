namespace SCM.WMS7.Model.Models
{
    public class merge_rule_detail
    {
    }
}
