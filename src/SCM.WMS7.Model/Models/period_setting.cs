namespace SCM.WMS7.Model.Models
{
    public class period_setting
    {
    }
}
