namespace SCM.WMS7.Model.Models
{
    public class allocationrule_criteria_detail
    {
    }
}
