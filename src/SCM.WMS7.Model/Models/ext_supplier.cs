namespace SCM.WMS7.Model.Models
{
    public class ext_supplier
    {
    }
}
