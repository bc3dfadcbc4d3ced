namespace SCM.WMS7.Model.Models
{
    public class review_packing_rule
    {
    }
}
