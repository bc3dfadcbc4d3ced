namespace SCM.WMS7.Model.Models
{
    public class ob_route_operation
    {
    }
}
