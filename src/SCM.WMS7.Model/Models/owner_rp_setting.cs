namespace SCM.WMS7.Model.Models
{
    public class owner_rp_setting
    {
    }
}
