namespace SCM.WMS7.Model.Models
{
    public class owner_group
    {
    }
}
