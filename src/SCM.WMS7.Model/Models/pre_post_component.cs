namespace SCM.WMS7.Model.Models
{
    public class pre_post_component
    {
    }
}
