namespace SCM.WMS7.Model.Models
{
    public class data_default_rule_setting
    {
    }
}
