namespace SCM.WMS7.Model.Models
{
    public class v_lpn_detail
    {
    }
}
