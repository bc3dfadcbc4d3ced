namespace SCM.WMS7.Model.Models
{
    public class owner_inv_setting_filter
    {
    }
}
