namespace SCM.WMS7.Model.Models
{
    public class multi_platform
    {
    }
}
