namespace SCM.WMS7.Model.Models
{
    public class flw_ob_types
    {
    }
}
