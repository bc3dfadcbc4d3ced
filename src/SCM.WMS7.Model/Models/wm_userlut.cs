namespace SCM.WMS7.Model.Models
{
    public class wm_userlut
    {
    }
}
