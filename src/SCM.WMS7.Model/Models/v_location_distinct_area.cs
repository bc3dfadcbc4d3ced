namespace SCM.WMS7.Model.Models
{
    public class v_location_distinct_area
    {
    }
}
