namespace SCM.WMS7.Model.Models
{
    public class qr_review_loading_log
    {
    }
}
