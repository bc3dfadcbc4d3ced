namespace SCM.WMS7.Model.Models
{
    public class delivery_request
    {
    }
}
