namespace SCM.WMS7.Model.Models
{
    public class wh_kpi_rule
    {
    }
}
