namespace SCM.WMS7.Model.Models
{
    public class vas_putaway_detail
    {
    }
}
