namespace SCM.WMS7.Model.Models
{
    public class road_order
    {
    }
}
