namespace SCM.WMS7.Model.Models
{
    public class devan_type
    {
    }
}
