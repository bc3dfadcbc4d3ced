namespace SCM.WMS7.Model.Models
{
    public class replenishment_log
    {
    }
}
