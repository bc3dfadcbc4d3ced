namespace SCM.WMS7.Model.Models
{
    public class supplier_group
    {
    }
}
