namespace SCM.WMS7.Model.Models
{
    public class wm_sys_operator
    {
    }
}
