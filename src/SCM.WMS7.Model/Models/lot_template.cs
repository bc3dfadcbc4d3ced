namespace SCM.WMS7.Model.Models
{
    public class lot_template
    {
    }
}
