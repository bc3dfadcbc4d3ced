namespace SCM.WMS7.Model.Models
{
    public class user_lisense_detail
    {
    }
}
