namespace SCM.WMS7.Model.Models
{
    public class interface_setting
    {
    }
}
