namespace SCM.WMS7.Model.Models
{
    public class should_sync_lf_http_detail
    {
    }
}
