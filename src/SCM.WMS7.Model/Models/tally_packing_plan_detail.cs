namespace SCM.WMS7.Model.Models
{
    public class tally_packing_plan_detail
    {
    }
}
