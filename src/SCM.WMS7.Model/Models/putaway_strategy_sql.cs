namespace SCM.WMS7.Model.Models
{
    public class putaway_strategy_sql
    {
    }
}
