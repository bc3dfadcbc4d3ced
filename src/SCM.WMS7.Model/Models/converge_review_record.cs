namespace SCM.WMS7.Model.Models
{
    public class converge_review_record
    {
    }
}
