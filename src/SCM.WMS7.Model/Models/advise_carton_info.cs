namespace SCM.WMS7.Model.Models
{
    public class advise_carton_info
    {
    }
}
