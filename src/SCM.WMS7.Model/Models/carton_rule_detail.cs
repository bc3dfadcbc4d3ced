namespace SCM.WMS7.Model.Models
{
    public class carton_rule_detail
    {
    }
}
