namespace SCM.WMS7.Model.Models
{
    public class v_tally_work_order
    {
    }
}
