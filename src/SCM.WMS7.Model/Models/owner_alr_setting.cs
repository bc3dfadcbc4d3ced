namespace SCM.WMS7.Model.Models
{
    public class owner_alr_setting
    {
    }
}
