namespace SCM.WMS7.Model.Models
{
    public class idm_dlv_std
    {
    }
}
