namespace SCM.WMS7.Model.Models
{
    public class preallocate_rule_detail
    {
    }
}
