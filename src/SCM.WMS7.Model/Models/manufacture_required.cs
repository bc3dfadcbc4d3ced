namespace SCM.WMS7.Model.Models
{
    public class manufacture_required
    {
    }
}
