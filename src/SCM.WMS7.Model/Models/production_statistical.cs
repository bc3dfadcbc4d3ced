namespace SCM.WMS7.Model.Models
{
    public class production_statistical
    {
    }
}
