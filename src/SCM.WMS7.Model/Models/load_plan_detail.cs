namespace SCM.WMS7.Model.Models
{
    public class load_plan_detail
    {
    }
}
