namespace SCM.WMS7.Model.Models
{
    public class grid_port_rule_detail
    {
    }
}
