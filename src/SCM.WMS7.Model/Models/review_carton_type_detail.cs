namespace SCM.WMS7.Model.Models
{
    public class review_carton_type_detail
    {
    }
}
