namespace SCM.WMS7.Model.Models
{
    public class print_point_detail
    {
    }
}
