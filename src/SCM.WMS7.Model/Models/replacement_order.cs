namespace SCM.WMS7.Model.Models
{
    public class replacement_order
    {
    }
}
