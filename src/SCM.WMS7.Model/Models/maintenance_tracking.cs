namespace SCM.WMS7.Model.Models
{
    public class maintenance_tracking
    {
    }
}
