namespace SCM.WMS7.Model.Models
{
    public class rc_role_manage
    {
    }
}
