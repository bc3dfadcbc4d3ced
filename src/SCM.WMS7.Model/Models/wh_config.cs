namespace SCM.WMS7.Model.Models
{
    public class wh_config
    {
    }
}
