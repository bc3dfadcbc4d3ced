namespace SCM.WMS7.Model.Models
{
    public class tally_work_packing_plan
    {
    }
}
