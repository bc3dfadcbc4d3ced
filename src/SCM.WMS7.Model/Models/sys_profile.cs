namespace SCM.WMS7.Model.Models
{
    public class sys_profile
    {
    }
}
