namespace SCM.WMS7.Model.Models
{
    public class v_empty_location
    {
    }
}
