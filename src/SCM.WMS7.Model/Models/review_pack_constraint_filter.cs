namespace SCM.WMS7.Model.Models
{
    public class review_pack_constraint_filter
    {
    }
}
