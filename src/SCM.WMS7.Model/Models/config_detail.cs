namespace SCM.WMS7.Model.Models
{
    public class config_detail
    {
    }
}
