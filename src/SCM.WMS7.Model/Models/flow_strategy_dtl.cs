namespace SCM.WMS7.Model.Models
{
    public class flow_strategy_dtl
    {
    }
}
