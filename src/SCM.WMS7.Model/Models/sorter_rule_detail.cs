namespace SCM.WMS7.Model.Models
{
    public class sorter_rule_detail
    {
    }
}
