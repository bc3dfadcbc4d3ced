namespace SCM.WMS7.Model.Models
{
    public class ecp_cross_dock
    {
    }
}
