namespace SCM.WMS7.Model.Models
{
    public class pfep_vendor
    {
    }
}
